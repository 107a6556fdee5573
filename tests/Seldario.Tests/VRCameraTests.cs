/*
 * Checks that the camera's view and projection send the four corners of a screen rectangle onto
 * the corners of the view. The rectangle is centred at the origin in the z = 0 plane, and its size
 * comes from the camera's screen constants. The test checks both a centred eye and an eye moved
 * off centre.
 */
using Microsoft.Xna.Framework;
using Tgex;
using Xunit;

namespace Seldario.Tests
{
    public class VRCameraTests
    {
        static void AssertScreenFillsTheView(VRCamera camera)
        {
            Matrix viewProjection = camera.ViewMatrix * camera.ProjectionMatrix;
            foreach (Vector2 corner in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1) })
            {
                // Each corner of the unit square is scaled by half the screen size.
                Vector3 screenCorner = new Vector3(corner.X * VRCamera.ScreenWidth / 2, corner.Y * VRCamera.ScreenHeight / 2, 0);
                Vector4 clip = Vector4.Transform(new Vector4(screenCorner, 1), viewProjection);
                Assert.Equal(corner.X, clip.X / clip.W, 4);
                Assert.Equal(corner.Y, clip.Y / clip.W, 4);
                // Depth must land in XNA's 0 to 1 clip range.
                Assert.InRange(clip.Z / clip.W, 0, 1);
            }
        }

        [Fact]
        public void VRCamera_MapsTheScreenCornersToTheViewCorners_AsTheEyeMoves()
        {
            VRCamera camera = new VRCamera { EyePosition = new Vector3(0, 0, 0.6f) };
            AssertScreenFillsTheView(camera);

            camera.EyePosition = new Vector3(0.15f, -0.05f, 0.5f);
            AssertScreenFillsTheView(camera);
            // An eye off centre needs a lopsided frustum, so this projection term is not zero.
            Assert.NotEqual(0, camera.ProjectionMatrix.M31);
        }
    }
}
