/*
 * Raw pose readings for one device become a world-space Rotation and Translation. Once
 * StartTracking sets the flag, Update reads translation and rotation vectors from m_poseEstimate
 * and negates the axes chosen by SetReverseAxis. It then runs each of the six components through
 * its own filter and composes the result with the local, tracker and device world matrices before
 * decomposing it. m_poseEstimate is not assigned in this class, so it, the six filters and the
 * reverse flags must all be set before a tracked Update runs.
 */
using Microsoft.Xna.Framework;

namespace Seldario
{
    public class TrackedDevice {
        protected IPoseEstimate m_poseEstimate;

        protected bool m_isTracking = false;

        protected Vector3 m_rawRotation;
        protected Vector3 m_rawTranslation;

        protected Vector3 m_Translation;
        protected Quaternion m_Rotation;

        protected int m_Id;

        protected Matrix m_TrackerWorldTransform = Matrix.Identity;
        protected Matrix m_DeviceWorldTransform = Matrix.Identity;
        protected Matrix m_DeviceLocalTransform = Matrix.Identity;

        //[x,y,z]
        protected IDataFilter[] m_translationFilter = new IDataFilter[3];
        protected IDataFilter[] m_rotationFilter = new IDataFilter[3];

        /// <summary>
        /// These hold a per-axis sign flip applied in Update before filtering; indices 0, 1 and 2
        /// mean X, Y and Z.
        /// </summary>
        protected bool[] m_reverseTranslation = new bool[3];
        protected bool[] m_reverseRotation = new bool[3];

        public Matrix TrackerWorldTransform
        {
            get { return m_TrackerWorldTransform; }
            set { m_TrackerWorldTransform = value; }
        }
        public Matrix DeviceWorldTransform
        {
            get { return m_DeviceWorldTransform; }
            set { m_DeviceWorldTransform = value; }
        }

        public Matrix DeviceLocalTransform
        {
            get { return m_DeviceLocalTransform; }
            set { m_DeviceLocalTransform = value; }
        }

        public void SetTranslationFilter(IDataFilter x,IDataFilter y,IDataFilter z) {
            m_translationFilter[0] = x;
            m_translationFilter[1] = y;
            m_translationFilter[2] = z;
        }
        public void SetRotationFilter(IDataFilter x, IDataFilter y, IDataFilter z)
        {
            m_rotationFilter[0] = x;
            m_rotationFilter[1] = y;
            m_rotationFilter[2] = z;
        }


        /// <summary>
        /// Only the first three entries are copied, and the arrays themselves are not kept, so
        /// later edits to the caller's arrays do not reach this device. Both arrays need at least
        /// three elements.
        /// </summary>
        public void SetReverseAxis(bool[] reverseTranslation, bool[] reverseRotation) {
            for (int i = 0; i < 3; i++) {
                m_reverseTranslation[i] = reverseTranslation[i];
                m_reverseRotation[i] = reverseRotation[i];
            }
        }

        public Vector3 Translation
        {
            get { return m_Translation; }
            set { m_Translation = value; }
        }

        public Quaternion Rotation
        {
            get { return m_Rotation; }
            set { m_Rotation = value; }
        }

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }
        public virtual void Initialize() {

        }

        public virtual void StartTracking() {
            m_isTracking = true;
        }

        public virtual void StopTracking() {
            m_isTracking = false;
        }

        /// <summary>
        /// Each raw component is overwritten in place with its axis filter's output, so every one
        /// of the six slots must hold a filter.
        /// </summary>
        public virtual void Filter() {
            m_rawTranslation.X = m_translationFilter[0].Filter(m_rawTranslation.X);
            m_rawTranslation.Y = m_translationFilter[1].Filter(m_rawTranslation.Y);
            m_rawTranslation.Z = m_translationFilter[2].Filter(m_rawTranslation.Z);

            m_rawRotation.X = m_rotationFilter[0].Filter(m_rawRotation.X);
            m_rawRotation.Y = m_rotationFilter[1].Filter(m_rawRotation.Y);
            m_rawRotation.Z = m_rotationFilter[2].Filter(m_rawRotation.Z);
        }

        public virtual void TransformToVirtualSpace() {
            // The rotation vector is read as X = pitch, Y = yaw and Z = roll, because
            // CreateFromYawPitchRoll takes yaw, pitch and roll in that order. The rotation is
            // applied before the translation.
            Matrix rawTransform = Matrix.CreateFromYawPitchRoll(m_rawRotation.Y, m_rawRotation.X, m_rawRotation.Z) * Matrix.CreateTranslation(m_rawTranslation);

            // trackerTransform
            Matrix resMat = m_TrackerWorldTransform * m_DeviceWorldTransform;

            // XNA row-vector products apply left to right, so a point goes through the device
            // local transform, then the raw pose, then the tracker world transform, then the
            // device world transform. Reordering these changes the result.
            resMat = rawTransform * resMat;

            resMat = m_DeviceLocalTransform * resMat;

            Vector3 scale;
            // The scale is discarded; only the rotation and translation go to the public
            // properties.
            resMat.Decompose(out scale, out m_Rotation, out m_Translation);
        }



        public void Update() {
            // While not tracking, Rotation and Translation keep their last computed values.
            if (m_isTracking == false) {
                return;
            }

            m_poseEstimate.GetTransform(out m_rawTranslation, out m_rawRotation);

            if (m_reverseTranslation[0]) m_rawTranslation.X *= -1;
            if (m_reverseTranslation[1]) m_rawTranslation.Y *= -1;
            if (m_reverseTranslation[2]) m_rawTranslation.Z *= -1;

            if (m_reverseRotation[0]) m_rawRotation.X *= -1;
            if (m_reverseRotation[1]) m_rawRotation.Y *= -1;
            if (m_reverseRotation[2]) m_rawRotation.Z *= -1;

            Filter();

            TransformToVirtualSpace();

        }
    }

}
