/*
 * Describes a tracker proxy by id and the ids of its translation and rotation devices; the setters
 * replace a whole list rather than copying into it.
 */
using System.Collections.Generic;

namespace Seldario
{
    public class TrackerProxyDesc
    {
        protected int m_Id;
        protected List<int> m_TranslationDeviceIds = new List<int>();
        protected List<int> m_RotationDeviceIds = new List<int>();

        public List<int> TranslationDeviceIds
        {
            get { return m_TranslationDeviceIds; }
            set { m_TranslationDeviceIds = value; }
        }

        public List<int> RotationDeviceIds
        {
            get { return m_RotationDeviceIds; }
            set { m_RotationDeviceIds = value; }
        }

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }
    }
}
