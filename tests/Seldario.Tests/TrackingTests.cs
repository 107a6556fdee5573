/*
 * Runs camera and Wiimote tracking end to end on synthetic input: marker points from the demo
 * tracker config are placed at a known pose, projected through a pinhole model, and either drawn
 * into the frame file or written as a Wiimote readings line. The tracked pose is then checked
 * against the pose used to draw them. The static constructor reads the config once, and its bodies
 * and trackers are shared by every test. Tests that start tracking poll with Scene.WaitFor until
 * the estimate comes within 2 mm, stop in a finally block, and only then assert, so a timeout
 * shows up as a failed Near.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Xunit;

namespace Seldario.Tests
{
    /// <summary>
    /// In the Tracking collection because these tests share the frame file, the TrackerManager
    /// singleton and the WIIMOTE_READINGS variable.
    /// </summary>
    [Collection("Tracking")]
    public class TrackingTests
    {
        // The head marker 0.6 m in front of the camera, a little right of and above its axis.
        static readonly Vector3 HeadPose = new Vector3(40, -30, 600);

        static List<MarkerBodyDesc> s_bodies;
        static List<MarkerTrackerDesc> s_trackers;

        /// <summary>
        /// No InConfigFolder here: tracker.xml is read from the working directory the test run
        /// starts in. Devices, proxies and filters are discarded.
        /// </summary>
        static TrackingTests()
        {
            List<TrackedDeviceDesc> devices;
            List<TrackerProxyDesc> proxies;
            List<DataFilterDesc> filters;
            ConfigReader.ReadTrackerConfig(out s_bodies, out s_trackers, out devices, out proxies, out filters);
        }

        /// <summary>
        /// Pixel positions of the head marker's LEDs at HeadPose, in the order of its config.
        /// </summary>
        static Vector2[] HeadPixels()
        {
            // Adding HeadPose puts each point in camera millimetres; the origin point lands at
            // (1300 * 40 / 600 + 512, 1300 * -30 / 600 + 384) = (598.67, 319).
            return s_bodies[0].WorldMarker.Select(p => Scene.Project(p + HeadPose, Scene.Focal)).ToArray();
        }

        static Vector2 ToSensor(Vector2 pixel)
        {
            // Pixels to sensor units about the image centre: (598.67, 319) becomes (86.67, -65) *
            // 0.00465, about (0.403, -0.302).
            return (pixel - new Vector2(Scene.Width / 2, Scene.Height / 2)) * Scene.PixelSize;
        }

        [Fact]
        public void TrackerManager_PutsTheEyeWhereTheDrawnHeadMarkerIs()
        {
            Scene.WriteFrame(HeadPixels());
            TrackerManager manager = TrackerManager.Instance;
            manager.Initialize();
            manager.StartTracking();
            // The camera looks at the viewer: its x and y turn round, and its z points out of
            // the screen. The tracker's translation places it in the world, in metres.
            Vector3 eye = new Vector3(-HeadPose.X, -HeadPose.Y, HeadPose.Z) * 0.001f + new Vector3(0, 0.15f, 0.2f);
            // With HeadPose (40, -30, 600), the expected eye is (-0.04, 0.18, 0.8) m.
            try
            {
                // Update is the step, so the manager is polled every 15 ms until proxy 0 reaches
                // the eye or ten seconds pass.
                Scene.WaitFor(() => Vector3.Distance(manager.GetProxyTransform(0).Translation, eye) < 0.002f, manager.Update);
            }
            finally
            {
                // Stopped even if waiting throws, so the singleton isn't left tracking for later
                // tests.
                manager.StopTracking();
            }

            // Proxy, device translation and device transform must all agree on the eye.
            Scene.Near(eye, manager.GetProxyTransform(0).Translation, 0.002f);
            Scene.Near(eye, manager.GetDeviceTranslation(0), 0.002f);
            Scene.Near(eye, manager.GetDeviceTransform(0).Translation, 0.002f);
            // No Wiimote: the model stays where the Wiimote is.
            Scene.Near(new Vector3(0, 0, -0.4f), manager.GetProxyTransform(1).Translation, 1e-5f);
        }

        [Fact]
        public void TCamTracker_RecognisesTheMarkerInFrames_AndPositEstimatesItsPose()
        {
            Vector2[] pixels = HeadPixels();
            Scene.WriteFrame(pixels);
            TCamTracker tracker = new TCamTracker();
            tracker.Initialize(s_trackers[0]);
            Posit posit = new Posit();
            posit.InitializeMarkerBody(s_bodies[0].WorldMarker.ToArray());
            tracker.RegisterMarkerBody(s_bodies[0], posit);
            tracker.StartTracking();
            posit.StartEstimation();
            // In the camera's own frame: x and y flip, but no tracker offset is added.
            Vector3 expected = new Vector3(-HeadPose.X, -HeadPose.Y, HeadPose.Z) * 0.001f;
            Vector3 position = Vector3.Zero, rotation;
            // The final loop indexes pixels by these positions, so the head body needs at least
            // ImageElements.MAX points.
            Vector2[] points = new Vector2[(int)ImageElements.MAX];
            try
            {
                Scene.WaitFor(() =>
                {
                    posit.GetTransform(out position, out rotation);
                    return Vector3.Distance(position, expected) < 0.002f;
                });
                // Read once the pose has converged, while the tracker is still running.
                tracker.getImagePoints(s_bodies[0].Id, ref points);
            }
            finally
            {
                tracker.StopTracking();
                posit.StopEstimation();
            }

            Scene.Near(expected, position, 0.002f);
            for (int i = 0; i < points.Length; i++)
                Assert.True(Vector2.Distance(ToSensor(pixels[i]), points[i]) < 0.3f * Scene.PixelSize, "point " + i + ": " + ToSensor(pixels[i]) + " " + points[i]);
        }

        [Fact]
        public void TestMarkers_AcceptsACollinearBarWithTheIdRatio_AndRefusesAPointOffTheLine()
        {
            TCamTracker tracker = new TCamTracker();
            tracker.Initialize(s_trackers[0]);
            tracker.RegisterMarkerBody(s_bodies[0], new Posit());
            // A vertical bar of length 1.
            Vector2 start = new Vector2(0.1f, 0.2f), end = new Vector2(0.1f, 1.2f);

            // The middle point is 0.3 of the bar from start, the IdMarker ratio, and the order of
            // the ends doesn't change that.
            Assert.True(tracker.TestMarkers(end, new Vector2(0.1f, 0.5f), start));
            // At 0.6 the middle is 0.4 and 0.6 from the ends, matching neither 0.3 nor 0.7.
            Assert.False(tracker.TestMarkers(start, new Vector2(0.1f, 0.6f), end));
            // 0.05 off the line, though still 0.3 of the way along.
            Assert.False(tracker.TestMarkers(start, new Vector2(0.15f, 0.5f), end));
            // Longer than the bar at the near clip.
            Assert.False(tracker.TestMarkers(start * 4, new Vector2(0.4f, 2.0f), end * 4));
        }

        [Fact]
        public void WiiMoteTracker_ReportsAMissingWiimote_ThenTracksTheBeaconAndTilt()
        {
            MarkerBodyDesc beacon = s_bodies[1];
            WiiMoteTracker missing = new WiiMoteTracker();
            // With WIIMOTE_READINGS unset no Wiimote is found; both failures are expected on
            // standard error rather than as exceptions.
            string error = Scene.InConfigFolder(new Dictionary<string, string>(), () =>
            {
                missing.Initialize(s_trackers[1]);
                missing.StartTracking();
                missing.StopTracking();
            });
            Assert.Contains("only 0 Wiimotes found", error);
            Assert.Contains("Cannot connect to Wiimote", error);

            // The beacon 0.4 m in front of the Wiimote, its points in shuffled order, tilted.
            Vector3 pose = new Vector3(-30, 20, 400);
            Vector2[] pixels = beacon.WorldMarker.Select(p => Scene.Project(p + pose, Scene.WiiFocal)).ToArray();
            // The points go in order 3, 0, 2, 1 and are normalised to 0..1 per axis, followed by
            // accelerometer X, Y, Z of 0.2, 0.1, 0.97; the one line is replayed in every report.
            string line = string.Join(" ", new[] { pixels[3], pixels[0], pixels[2], pixels[1] }
                .SelectMany(p => new[] { p.X / Scene.Width, p.Y / Scene.Height })
                .Concat(new[] { 0.2f, 0.1f, 0.97f })
                .Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            string readings = Path.Combine(AppContext.BaseDirectory, "beacon.txt");
            File.WriteAllText(readings, line + "\n");
            // Set before Initialize and cleared in finally, so later tests see no Wiimote.
            Environment.SetEnvironmentVariable("WIIMOTE_READINGS", readings);
            WiiMoteTracker tracker = new WiiMoteTracker();
            Posit posit = new Posit();
            Vector3 expected = new Vector3(-pose.X, -pose.Y, pose.Z) * 0.001f;
            Vector3 position = Vector3.Zero, rotation;
            try
            {
                tracker.Initialize(s_trackers[1]);
                posit.InitializeMarkerBody(beacon.WorldMarker.ToArray());
                tracker.RegisterMarkerBody(beacon, posit);
                tracker.StartTracking();
                posit.StartEstimation();
                Scene.WaitFor(() =>
                {
                    posit.GetTransform(out position, out rotation);
                    return Vector3.Distance(position, expected) < 0.002f;
                });
            }
            finally
            {
                tracker.StopTracking();
                posit.StopEstimation();
                Environment.SetEnvironmentVariable("WIIMOTE_READINGS", null);
            }

            Scene.Near(expected, position, 0.002f);
            // Roll is atan(0.1 / sqrt(0.2² + 0.97²)), about 0.1006 rad; pitch is atan(0.2 /
            // sqrt(0.1² + 0.97²)), about 0.2023 rad.
            float roll = (float)Math.Atan(0.1 / Math.Sqrt(0.2 * 0.2 + 0.97 * 0.97));
            float pitch = (float)Math.Atan(0.2 / Math.Sqrt(0.1 * 0.1 + 0.97 * 0.97));
            // Rotation is expected to hold roll in X and pitch in Z, with nothing in Y.
            Scene.Near(new Vector3(roll, 0, pitch), tracker.Rotation, 1e-5f);
        }

        [Fact]
        public void PGRFlyCaptureCamera_GrabsTheFrameOnlyWhileCapturing_AndReportsAFailedCall()
        {
            byte[] pixels = new byte[Scene.Width * Scene.Height];
            // 7 * 1024 is 140 modulo the prime 251, so a copy shifted by whole rows would not
            // match.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i * 7 % 251);
            Scene.WritePgm(pixels);
            CaptureCameraDesc desc = new CaptureCameraDesc { width = Scene.Width, height = Scene.Height, colorMode = ColorMode.Y8 };
            PGRFlyCaptureCamera camera = new PGRFlyCaptureCamera();
            camera.Initialize(desc);

            // Before StartCapture, and again after StopCapture, GrabImage gives a zero pointer.
            Assert.Equal(IntPtr.Zero, camera.GrabImage());
            camera.StartCapture();
            IntPtr frame = camera.GrabImage();
            byte[] grabbed = new byte[pixels.Length];
            // Copied before StopCapture.
            Marshal.Copy(frame, grabbed, 0, grabbed.Length);
            camera.StopCapture();
            Assert.Equal(IntPtr.Zero, camera.GrabImage());
            camera.CloseCamera();
            // Closing a closed camera is expected to report the failed destroy call on standard
            // error; InConfigFolder is used only to capture that output.
            string error = Scene.InConfigFolder(new Dictionary<string, string>(), camera.CloseCamera);

            Assert.Equal(pixels, grabbed);
            Assert.Contains("flycaptureDestroyContext failed", error);
        }
    }
}
