/*
 * The device description is extended with a marker body id and a camera id; TrackerManager uses
 * MarkerBodyId to find the marker body.
 */
namespace Seldario {

    public class TrackedMarkerDesc:TrackedDeviceDesc {

        protected int m_MarkerBodyId;
        protected int m_TCamId;

        public int MarkerBodyId
        {
            get { return m_MarkerBodyId; }
            set { m_MarkerBodyId = value; }
        }

        public int TCamId
        {
            get { return m_TCamId; }
            set { m_TCamId = value; }
        }
    }
}
