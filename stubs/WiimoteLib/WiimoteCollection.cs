// Stands in for WiimoteLib and a Wiimote: finds one Wiimote per readings file named in the
// WIIMOTE_READINGS environment variable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace WiimoteLib
{
    /// <summary>
    /// The Wiimotes found by FindAllWiimotes.
    /// </summary>
    public class WiimoteCollection : IEnumerable<Wiimote>
    {
        private List<Wiimote> m_wiimotes = new List<Wiimote>();

        public int Count
        {
            get { return m_wiimotes.Count; }
        }

        /// <summary>
        /// Finds one Wiimote for each file in WIIMOTE_READINGS (separated by Path.PathSeparator);
        /// none when it is unset or empty.
        /// </summary>
        public void FindAllWiimotes()
        {
            m_wiimotes.Clear();
            string files = Environment.GetEnvironmentVariable("WIIMOTE_READINGS");
            if (string.IsNullOrEmpty(files))
            {
                return;
            }
            foreach (string file in files.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                m_wiimotes.Add(new Wiimote(file));
            }
        }

        public IEnumerator<Wiimote> GetEnumerator()
        {
            return m_wiimotes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
