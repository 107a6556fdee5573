/*
 * Checks that the config reader turns the demo's cameras.xml and tracker.xml into description
 * objects, and that a broken tracker file is reported on standard error. Every read runs through
 * Scene.InConfigFolder, which makes a fresh working folder whose ./Config holds only the given
 * text and hands back whatever was written to standard error. The demo files are loaded from
 * beside the test assembly with DemoConfig and edited in memory with string replacements before
 * being written out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Seldario.Tests
{
    /// <summary>
    /// In the Tracking collection because InConfigFolder changes the process-wide working directory
    /// and standard error, which parallel tests would also see.
    /// </summary>
    [Collection("Tracking")]
    public class ConfigReaderTests
    {
        /// <summary>
        /// Reads from the test run's base directory, not the working directory, so it still finds
        /// the demo files while InConfigFolder has moved elsewhere.
        /// </summary>
        static string DemoConfig(string name)
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", name));
        }

        /// <summary>
        /// Reads the given text as ./Config/tracker.xml and gives back what went to standard error.
        /// </summary>
        static string ReadTrackerConfig(string tracker, out List<MarkerBodyDesc> bodies, out List<MarkerTrackerDesc> trackers,
            out List<TrackedDeviceDesc> devices, out List<TrackerProxyDesc> proxies, out List<DataFilterDesc> filters)
        {
            // A lambda can't capture out parameters, so these locals take the results and are
            // copied out after the call.
            List<MarkerBodyDesc> b = null;
            List<MarkerTrackerDesc> t = null;
            List<TrackedDeviceDesc> d = null;
            List<TrackerProxyDesc> p = null;
            List<DataFilterDesc> f = null;
            string error = Scene.InConfigFolder(new Dictionary<string, string> { { "tracker.xml", tracker } },
                () => ConfigReader.ReadTrackerConfig(out b, out t, out d, out p, out f));
            bodies = b; trackers = t; devices = d; proxies = p; filters = f;
            return error;
        }

        [Fact]
        public void ReadCameraDesc_ReadsTheDemoCamera_AndNothingWithoutAFile()
        {
            List<CaptureCameraDesc> cameras = null;
            Scene.InConfigFolder(new Dictionary<string, string> { { "cameras.xml", DemoConfig("cameras.xml") } },
                () => cameras = ConfigReader.ReadCameraDesc());

            // Assert.Single also fails if the file yields more than one camera.
            CaptureCameraDesc camera = Assert.Single(cameras);
            Assert.Equal("dragonfly 1024x768", camera.id);
            Assert.Equal("DragonFly", camera.model);
            Assert.Equal(1024, camera.width);
            Assert.Equal(768, camera.height);
            // Compared with Scene's constants so that the frames Scene draws and the camera the
            // reader describes are the same camera.
            Assert.Equal(Scene.PixelSize, camera.pixelSize);
            Assert.Equal(Scene.Focal, camera.focalLengthX);
            // 384 is half the 768-pixel height: the principal point sits at the image centre, as
            // Scene.Project assumes.
            Assert.Equal(384, camera.principalPointY);
            Assert.Equal(ColorMode.Y8, camera.colorMode);

            // With no cameras.xml, the reader is expected to give back an empty list rather than
            // null or an exception.
            Scene.InConfigFolder(new Dictionary<string, string>(), () => cameras = ConfigReader.ReadCameraDesc());
            Assert.Empty(cameras);
        }

        [Fact]
        public void ReadTrackerConfig_ReadsTheDemoTrackers_WithMarkerPointsMovedByTheirBody()
        {
            // The head body turned a quarter turn about y and moved, as a config may place it, and
            // a comment among the bodies.
            string tracker = DemoConfig("tracker.xml").Replace(
                "barLength=\"150\" nearClip=\"300\" farClip=\"1500\" translation=\"0,0,0\" rotation=\"0,0,0\"",
                "barLength=\"150\" nearClip=\"300\" farClip=\"1500\" translation=\"10,20,30\" rotation=\"0,1.5707964,0\"")
                .Replace("<MarkerBody>", "<MarkerBody><!-- head, then beacon -->");
            // Replace does nothing if its text isn't found, so the rotated-marker asserts below
            // depend on that exact attribute string being in the demo tracker.xml.
            string error = ReadTrackerConfig(tracker, out List<MarkerBodyDesc> bodies, out List<MarkerTrackerDesc> trackers,
                out List<TrackedDeviceDesc> devices, out List<TrackerProxyDesc> proxies, out List<DataFilterDesc> filters);

            Assert.Equal("", error);
            Assert.Equal(new[] { "dragonfly 1024x768", "Wiimote" }, trackers.ConvertAll(t => t.CameraModel));
            // The DragonFly sits at (0, 150, 200) mm with scale 0.001 to metres; TrackingTests
            // adds the same offset as (0, 0.15, 0.2).
            Assert.Equal(new Vector3(0, 150, 200), trackers[0].Translation);
            Assert.Equal(0.001f, trackers[0].Scale);
            Assert.Equal("-z", trackers[1].ZAxis);

            // Devices come in config order: the head marker on tracker 0, then the Wiimote beacon
            // on tracker 1.
            TrackedMarkerDesc head = Assert.IsType<TrackedMarkerDesc>(devices[0]);
            Assert.Equal(0, head.MarkerBodyId);
            Assert.Equal(0, head.TrackerCamId);
            TrackedWiiMoteDesc beacon = Assert.IsType<TrackedWiiMoteDesc>(devices[1]);
            Assert.Equal(1, beacon.MarkerBodyId);
            Assert.Equal(1, beacon.TrackerCamId);
            Assert.True(beacon.HasRotation);
            Assert.Equal(new[] { false, false, false }, beacon.ReverseTranslation);

            Assert.Equal(new List<int> { 1 }, proxies[1].TranslationDeviceIds);
            Assert.Equal(new List<int> { 1 }, proxies[1].RotationDeviceIds);

            TCamMarkerBodyDesc body = Assert.IsType<TCamMarkerBodyDesc>(bodies[0]);
            Assert.Equal(0.3f, body.IdMarker);
            Assert.Equal(150, body.BarLength);
            Assert.Equal(300, body.NearClip);
            // (x, y, z) turned about y becomes (z, y, -x), then moves by (10, 20, 30).
            Scene.Near(new Vector3(10, 20, 30), body.WorldMarker[0], 0.001f);
            // So marker 0 is the body origin, and marker 2 must be (50, 100, 30) in the config:
            // turned it becomes (30, 100, -50), plus (10, 20, 30).
            Scene.Near(new Vector3(40, 120, -20), body.WorldMarker[2], 0.001f);
            Assert.Equal(5, body.WorldMarker.Count);
            // The beacon body is not turned or moved by this edit, so its point is compared
            // exactly.
            Assert.Equal(new Vector3(50, 60, 0), bodies[1].WorldMarker[3]);

            KalmanFilterDesc kalman = Assert.IsType<KalmanFilterDesc>(Assert.Single(filters));
            Assert.Equal("KalmanFilter", kalman.className);
            Assert.Equal(new float[] { 1, 1, 0, 1 }, kalman.A);
            Assert.Equal(0.0001f, kalman.process_noise_cov_2);
        }

        [Fact]
        public void ReadTrackerConfig_ReportsABrokenFile_AndKeepsWhatWasReadBefore()
        {
            // The unknown type makes the second device unreadable; the asserts expect everything
            // before it kept and everything after it left empty, which ties them to the element
            // order of the demo file.
            string tracker = DemoConfig("tracker.xml").Replace("type=\"WiiMote\"", "type=\"Unknown\"");
            string error = ReadTrackerConfig(tracker, out List<MarkerBodyDesc> bodies, out List<MarkerTrackerDesc> trackers,
                out List<TrackedDeviceDesc> devices, out List<TrackerProxyDesc> proxies, out List<DataFilterDesc> filters);

            Assert.Contains("Error parsing tracker config file!", error);
            Assert.Equal(2, trackers.Count);
            Assert.IsType<TrackedMarkerDesc>(Assert.Single(devices));
            Assert.Empty(proxies);
            Assert.Empty(bodies);
            Assert.Empty(filters);
        }
    }
}
