/*
 * Checks that a tracked device turns a fixed raw pose into its translation and rotation, and that
 * a tracker proxy combines devices. FixedPose hands back one constant pose, and PosedDevice
 * installs it with filters that each keep a window of one value, so the expected results can be
 * traced by hand. The first test checks that nothing is applied before StartTracking. The second
 * test checks the proxy with an empty list and then with both lists filled.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Seldario.Tests
{
    public class TransformTests
    {
        /// <summary>
        /// A pose estimate that always gives the same raw pose.
        /// </summary>
        class FixedPose : IPoseEstimate
        {
            /// <summary>
            /// Public so a test can set them in an initializer; GetTransform returns them
            /// unchanged.
            /// </summary>
            public Vector3 Position, Rotation;

            /// <summary>
            /// These members do nothing, since the tests read the pose only through GetTransform.
            /// </summary>
            public void InitializeCameraParameter(double focalLengthMM, bool flipImage, float scale, int[] assignAxis, int[] assignAxisSign) { }
            public void InitializeMarkerBody(Vector3[] markerPoints) { }
            public void UpdateImagePoints(Vector2[] imagePoints) { }
            public void GetTransform(out Vector3 position, out Vector3 rotation) { position = Position; rotation = Rotation; }
            public void StartEstimation() { }
            public void StopEstimation() { }
        }

        class PosedDevice : TrackedDevice
        {
            public PosedDevice(IPoseEstimate pose)
            {
                m_poseEstimate = pose;
                // Indices 0 to 2 go to translation x, y, z, and 3 to 5 go to rotation.
                AverageFilter[] passThrough = new AverageFilter[6];
                for (int i = 0; i < 6; i++)
                {
                    passThrough[i] = new AverageFilter();
                    passThrough[i].SetFilterDesc(new AverageFilterDesc { numOfValues = 1 });
                }
                SetTranslationFilter(passThrough[0], passThrough[1], passThrough[2]);
                SetRotationFilter(passThrough[3], passThrough[4], passThrough[5]);
            }
        }

        [Fact]
        public void TrackedDevice_AppliesLocalRawDeviceWorldAndTrackerWorldInOrder_WithReversedAxes()
        {
            FixedPose pose = new FixedPose { Position = new Vector3(0, 0, 2), Rotation = new Vector3(0, MathHelper.PiOver2, 0) };
            PosedDevice device = new PosedDevice(pose);
            // This reverses the z position and the y rotation, so the raw (0,0,2) becomes (0,0,-2)
            // and the quarter turn about y changes sign.
            device.SetReverseAxis(new[] { false, false, true }, new[] { false, true, false });
            device.DeviceLocalTransform = Matrix.CreateTranslation(1, 0, 0);
            // With XNA row vectors, this turns about x first and then moves up by 10.
            device.TrackerWorldTransform = Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(0, 10, 0);
            device.DeviceWorldTransform = Matrix.CreateTranslation(0, 0, 100);

            // The device has not started tracking yet, so the pose is not yet applied.
            device.Update();
            Assert.Equal(Vector3.Zero, device.Translation);

            device.StartTracking();
            device.Update();
            // (1,0,0) turned by the reversed yaw to (0,0,1), moved by the reversed (0,0,-2),
            // turned about x to (0,1,0), then moved by the tracker and the device world.
            Scene.Near(new Vector3(0, 11, 100), device.Translation, 1e-4f);
            // Only the rotations act on an axis: X goes to (0,0,1) under the reversed yaw, then to
            // (0,-1,0) under the quarter turn about x.
            Scene.Near(new Vector3(0, -1, 0), Vector3.Transform(Vector3.UnitX, device.Rotation), 1e-4f);
        }

        [Fact]
        public void TrackerProxy_CombinesItsFirstDevices_OrIsIdentityWhenAListIsEmpty()
        {
            TrackedDevice turned = new TrackedDevice { Rotation = Quaternion.CreateFromAxisAngle(Vector3.Up, 1) };
            TrackedDevice moved = new TrackedDevice { Translation = new Vector3(1, 2, 3) };
            TrackerProxy proxy = new TrackerProxy();
            proxy.TranslationDevices.Add(moved);
            // The rotation list is still empty, so the moved device is not used.
            Assert.Equal(Matrix.Identity, proxy.GetTransform());

            proxy.RotationDevices.Add(turned);
            // X turned 1 radian about Up gives (cos 1, 0, -sin 1), and the moved device then adds
            // (1,2,3).
            Scene.Near(new Vector3((float)System.Math.Cos(1) + 1, 2, 3 - (float)System.Math.Sin(1)), Vector3.Transform(Vector3.UnitX, proxy.GetTransform()), 1e-5f);
        }
    }
}
