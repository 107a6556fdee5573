/*
 * Settings for one marker tracker: an id, a camera model name, a translation, rotation and scale,
 * and three axis strings. Defaults are zero translation and rotation, scale 1, and axes "x", "y",
 * "z". WiiMoteTracker.Initialize reads the axis strings to build its axis mapping.
 */
using Microsoft.Xna.Framework;

namespace Seldario
{
    public class MarkerTrackerDesc
    {
        protected int m_Id;
        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }


        protected string m_CameraModel;
        public string CameraModel
        {
            get { return m_CameraModel; }
            set { m_CameraModel = value; }
        }

        protected Vector3 m_Translation = new Vector3();
        protected Vector3 m_Rotation = new Vector3();
        protected float m_Scale = 1;
        /// <summary>
        /// Each axis string is an optional leading "-" and then one letter X, Y or Z in either
        /// case; "-z" gives sign -1 and source index 2.
        /// </summary>
        protected string m_XAxis = "x";
        protected string m_YAxis = "y";
        protected string m_ZAxis = "z";

        public Vector3 Translation
        {
            get { return m_Translation; }
            set { m_Translation = value; }
        }

        public Vector3 Rotation
        {
            get { return m_Rotation; }
            set { m_Rotation = value; }
        }

        public float Scale
        {
            get { return m_Scale; }
            set { m_Scale = value; }
        }

        public string XAxis
        {
            get { return m_XAxis; }
            set { m_XAxis = value; }
        }

        public string YAxis
        {
            get { return m_YAxis; }
            set { m_YAxis = value; }
        }

        public string ZAxis
        {
            get { return m_ZAxis; }
            set { m_ZAxis = value; }
        }
    }
}
