// Stands in for WiimoteLib and a Wiimote: plays back a readings file as reports, about 100 a
// second, on a background thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace WiimoteLib
{
    /// <summary>
    /// One Wiimote. Each line of its file holds 11 numbers: x and y of IR points 1 to 4 (a
    /// negative x means not found), then the accelerometer's X, Y and Z.
    /// </summary>
    public class Wiimote
    {
        private const int ReportsPerSecond = 100;

        private string m_file;
        private Thread m_thread;
        private ManualResetEvent m_stop;
        private InputReport m_reportType;
        private bool m_continuous;
        private int m_leds;

        public event EventHandler<WiimoteChangedEventArgs> WiimoteChanged;

        /// <summary>
        /// Never raised: no extension is ever plugged in.
        /// </summary>
        public event EventHandler<WiimoteExtensionChangedEventArgs> WiimoteExtensionChanged
        {
            add { }
            remove { }
        }

        internal Wiimote(string file)
        {
            m_file = file;
        }

        /// <summary>
        /// Reads the file (throwing if it can't be read or parsed) and starts sending reports.
        /// </summary>
        public void Connect()
        {
            if (m_thread != null)
            {
                return;
            }
            List<float[]> readings = new List<float[]>();
            foreach (string line in File.ReadAllLines(m_file))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (parts.Length != 11)
                {
                    throw new FormatException("A Wiimote reading needs 11 numbers: " + line);
                }
                float[] values = new float[11];
                for (int i = 0; i < 11; i++)
                {
                    values[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
                }
                readings.Add(values);
            }
            if (readings.Count == 0)
            {
                throw new InvalidDataException("No Wiimote readings in " + m_file);
            }

            m_stop = new ManualResetEvent(false);
            m_thread = new Thread(() => Run(readings, m_stop));
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        /// <summary>
        /// Stops sending reports and waits for the sending thread to end.
        /// </summary>
        public void Disconnect()
        {
            if (m_thread == null)
            {
                return;
            }
            m_stop.Set();
            if (m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
                m_stop.Dispose();
            }
            m_thread = null;
        }

        public void SetReportType(InputReport type, bool continuous)
        {
            m_reportType = type;
            m_continuous = continuous;
        }

        public void SetLEDs(int leds)
        {
            m_leds = leds;
        }

        private void Run(List<float[]> readings, ManualResetEvent stop)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (long n = 0; ; n++)
            {
                // Schedules against the clock so the rate does not drift with handler time.
                int wait = (int)(n * 1000 / ReportsPerSecond - clock.ElapsedMilliseconds);
                if (stop.WaitOne(Math.Max(wait, 0)))
                {
                    return;
                }

                float[] values = readings[(int)(n % readings.Count)];
                WiimoteState state = new WiimoteState();
                for (int i = 0; i < 4; i++)
                {
                    state.IRState.IRSensors[i].Found = values[2 * i] >= 0;
                    state.IRState.IRSensors[i].Position.X = values[2 * i];
                    state.IRState.IRSensors[i].Position.Y = values[2 * i + 1];
                }
                state.AccelState.Values.X = values[8];
                state.AccelState.Values.Y = values[9];
                state.AccelState.Values.Z = values[10];

                EventHandler<WiimoteChangedEventArgs> handler = WiimoteChanged;
                if (handler != null)
                {
                    handler(this, new WiimoteChangedEventArgs(state));
                }
            }
        }
    }
}
