/*
 * Combines tracked devices into one transform, taking rotation from one device list and
 * translation from another.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Seldario
{
    public class TrackerProxy
    {
        protected List<TrackedDevice> m_TranslationDevices = new List<TrackedDevice>();
        protected List<TrackedDevice> m_RotationDevices = new List<TrackedDevice>();
        protected int m_Id;

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        public List<TrackedDevice> TranslationDevices
        {
            get { return m_TranslationDevices; }
        }

        public List<TrackedDevice> RotationDevices
        {
            get { return m_RotationDevices; }
        }

        /// <summary>
        /// Only the first device in each list counts; in XNA's row-vector order the rotation
        /// applies before the translation, and identity is returned until both lists hold a device.
        /// </summary>
        public Matrix GetTransform()
        {
            if (m_RotationDevices.Count > 0 && m_TranslationDevices.Count > 0)
                return Matrix.CreateFromQuaternion(m_RotationDevices[0].Rotation) * Matrix.CreateTranslation(m_TranslationDevices[0].Translation);
            else
                return Matrix.Identity;
        }
    }
}
