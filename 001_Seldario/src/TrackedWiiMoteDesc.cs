/*
 * Tracked device description that adds the id of a marker body.
 */
namespace Seldario
{
    public class TrackedWiiMoteDesc : TrackedDeviceDesc
    {
        protected int m_MarkerBodyId;

        public int MarkerBodyId
        {
            get { return m_MarkerBodyId; }
            set { m_MarkerBodyId = value; }
        }
    }
}
