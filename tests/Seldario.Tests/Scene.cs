using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace Seldario.Tests
{
    /// <summary>
    /// Tests that share the working directory, standard error, the camera frame file, the tracker
    /// singleton or the static Wiimote state run one at a time.
    /// </summary>
    [CollectionDefinition("Tracking", DisableParallelization = true)]
    public class TrackingCollection
    {
    }

    /// <summary>
    /// Draws what the demo's cameras see: the DragonFly of Config/cameras.xml and the Wiimote.
    /// </summary>
    public static class Scene
    {
        public const int Width = 1024, Height = 768;
        public const float Focal = 1300, PixelSize = 0.00465f;
        public const float WiiFocal = 1380, WiiPixelSize = 0.0035f;

        /// <summary>
        /// The frame file that the test run's settings name in FLYCAPTURE_FRAME.
        /// </summary>
        public static readonly string FramePath = Path.Combine(AppContext.BaseDirectory, "frame.pgm");

        /// <summary>
        /// Pixel position of a point given in camera coordinates (x right, y down, z forward).
        /// </summary>
        public static Vector2 Project(Vector3 p, float focal)
        {
            return new Vector2(focal * p.X / p.Z + Width / 2, focal * p.Y / p.Z + Height / 2);
        }

        /// <summary>
        /// Writes an 8-bit PGM of the camera's size: bright discs on black.
        /// </summary>
        public static void WriteFrame(IEnumerable<Vector2> centres)
        {
            byte[] pixels = new byte[Width * Height];
            foreach (Vector2 c in centres)
                for (int y = (int)c.Y - 6; y <= (int)c.Y + 6; y++)
                    for (int x = (int)c.X - 6; x <= (int)c.X + 6; x++)
                        if ((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y) <= 25)
                            pixels[y * Width + x] = 230;
            WritePgm(pixels);
        }

        public static void WritePgm(byte[] pixels)
        {
            using (FileStream file = File.Create(FramePath + ".new"))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + Width + " " + Height + "\n255\n");
                file.Write(header, 0, header.Length);
                file.Write(pixels, 0, pixels.Length);
            }
            File.Move(FramePath + ".new", FramePath, true);
        }

        /// <summary>
        /// Calls step until done holds or ten seconds pass.
        /// </summary>
        public static void WaitFor(Func<bool> done, Action step = null)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < end)
            {
                step?.Invoke();
                Thread.Sleep(15);
            }
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Runs body in a fresh folder as working directory, with ./Config holding the given
        /// files, and gives back what it wrote to standard error.
        /// </summary>
        public static string InConfigFolder(Dictionary<string, string> files, Action body)
        {
            string home = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "Config"));
            foreach (KeyValuePair<string, string> file in files)
                File.WriteAllText(Path.Combine(folder, "Config", file.Key), file.Value);
            StringWriter error = new StringWriter();
            System.IO.TextWriter stderr = Console.Error;
            Directory.SetCurrentDirectory(folder);
            Console.SetError(error);
            try
            {
                body();
            }
            finally
            {
                Console.SetError(stderr);
                Directory.SetCurrentDirectory(home);
                Directory.Delete(folder, true);
            }
            return error.ToString();
        }
    }
}
