/*
 * One tracked device's configuration is carried as plain properties: its tracker camera, local and
 * world offsets, filter description ids for translation and rotation, and which axes to negate.
 * TrackerManager reads it once when building a TrackedDevice. It multiplies the offsets by the
 * parent tracker's Scale and resolves the filter ids against the filter description list.
 */
using Microsoft.Xna.Framework;

namespace Seldario {
    public class TrackedDeviceDesc {
        protected int m_Id;
        protected int m_TrackerCamId;

        protected bool m_HasTranslation;
        protected bool m_HasRotation;

        protected Vector3 m_LocalTranslation;
        /// <summary>
        /// Rotations are vectors whose X, Y and Z TrackerManager passes as pitch, yaw and roll.
        /// </summary>
        protected Vector3 m_LocalRotation;

        //device
        protected Vector3 m_WorldTranslation;
        protected Vector3 m_WorldRotation;

        /// <summary>
        /// These are matched against DataFilterDesc id values; an id with no match makes
        /// TrackerManager throw when it reads the class name.
        /// </summary>
        protected int m_TranslationFilterId;
        protected int m_RotationFilterId;

        /// <summary>
        /// These are three-entry arrays indexed X, Y, Z. The setter accepts any array, but
        /// SetReverseAxis reads indices 0 to 2.
        /// </summary>
        protected bool[] m_ReverseTranslation = new bool[3];
        protected bool[] m_ReverseRotation = new bool[3];

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        public int TrackerCamId
        {
            get { return m_TrackerCamId; }
            set { m_TrackerCamId = value; }
        }

        public bool HasTranslation
        {
            get { return m_HasTranslation; }
            set { m_HasTranslation = value; }
        }

        public bool HasRotation
        {
            get { return m_HasRotation; }
            set { m_HasRotation = value; }
        }

        public Vector3 LocalTranslation
        {
            get { return m_LocalTranslation; }
            set { m_LocalTranslation = value; }
        }

        public Vector3 LocalRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 WorldTranslation
        {
            get { return m_WorldTranslation; }
            set { m_WorldTranslation = value; }
        }

        public Vector3 WorldRotation
        {
            get { return m_WorldRotation; }
            set { m_WorldRotation = value; }
        }

        public int TranslationFilterId
        {
            get { return m_TranslationFilterId; }
            set { m_TranslationFilterId = value; }
        }

        public int RotationFilterId
        {
            get { return m_RotationFilterId; }
            set { m_RotationFilterId = value; }
        }

        public bool[] ReverseTranslation {
            get {
                return m_ReverseTranslation;
            }
            set {
                m_ReverseTranslation = value;
            }
        }

        public bool[] ReverseRotation {
            get {
                return m_ReverseRotation;
            }
            set {
                m_ReverseRotation = value;
            }
        }
    }

}
