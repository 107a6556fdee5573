using Microsoft.Xna.Framework;

namespace Tgex
{
    /// <summary>
    /// Head-coupled view of a fixed desktop screen. World units are metres; the screen is a
    /// 0.4 x 0.3 rectangle centred on the origin in the z = 0 plane, and the eye looks at it
    /// from positive z.
    /// </summary>
    public class VRCamera
    {
        public const float ScreenWidth = 0.4f;
        public const float ScreenHeight = 0.3f;
        public const float NearPlane = 0.01f;
        public const float FarPlane = 100.0f;

        private Vector3 m_eyePosition = new Vector3(0, 0, 0.6f);

        public Vector3 EyePosition
        {
            get { return m_eyePosition; }
            set { m_eyePosition = value; }
        }

        /// <summary>
        /// Looks from the eye along -Z with Y up, so the screen stays parallel to the view plane.
        /// </summary>
        public Matrix ViewMatrix
        {
            get { return Matrix.CreateLookAt(m_eyePosition, m_eyePosition - Vector3.UnitZ, Vector3.Up); }
        }

        /// <summary>
        /// Off-axis frustum whose near-plane edges pass through the screen's edges as seen from
        /// the eye.
        /// </summary>
        public Matrix ProjectionMatrix
        {
            get
            {
                float scale = NearPlane / m_eyePosition.Z;
                return Matrix.CreatePerspectiveOffCenter(
                    (-ScreenWidth / 2 - m_eyePosition.X) * scale, (ScreenWidth / 2 - m_eyePosition.X) * scale,
                    (-ScreenHeight / 2 - m_eyePosition.Y) * scale, (ScreenHeight / 2 - m_eyePosition.Y) * scale,
                    NearPlane, FarPlane);
            }
        }
    }
}
