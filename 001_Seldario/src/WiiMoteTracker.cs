/*
 * Tracks a marker body with a Wiimote's IR camera and estimates tilt from its accelerometer.
 * Initialize(desc) builds the axis mapping and claims the next remote from a collection shared by
 * all instances, RegisterMarkerBody hands camera parameters and that mapping to a pose estimator,
 * and StartTracking connects. Each change event sorts the four IR spots into a fixed order by
 * their geometry, smooths and rescales them and passes them on, while accelerometer readings set
 * Rotation.X and Rotation.Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WiimoteLib;

using Microsoft.Xna.Framework;

using Emgu.CV;
using Emgu.CV.Structure;

using Tgex;

namespace Seldario
{
    public class WiiMoteTracker : IMarkerTracker
    {
        Wiimote wm;
        /// <summary>
        /// Shared by every instance: the first Initialize searches for remotes, and m_wiimoteCount
        /// hands each later instance the next one in order.
        /// </summary>
        static WiimoteCollection m_wiimoteCollection = new WiimoteCollection();
        static int m_wiimoteCount = 0;
        int m_wiimoteId;

        private IPoseEstimate m_poseEstimate;

        private MarkerBodyDesc m_markerBodyDesc;

        private Vector2 m_principalPoint;
        private Vector2 m_resolution;
        private float m_pixelSize;

        Vector2[] m_imagePoints = new Vector2[4];
        AverageFilter[] m_imagePointsFilter = new AverageFilter[8];

        int[] assignAxis = new int[3];
        int[] assignAxisSign = new int[3];

        public Vector3 Rotation
        {
            get { return m_Rotation; }
            set { m_Rotation = value; }
        }
        protected Vector3 m_Rotation;

        /// <summary>
        /// Case-insensitive; any letter other than X, Y or Z also gives 0.
        /// </summary>
        int Axis2Number(string s)
        {
            s = s.ToUpper();
            switch (s)  //upper case
            {
                case "X":
                    return 0;
                case "Y":
                    return 1;
                case "Z":
                    return 2;
            }
            return 0;
        }

        AverageFilter[] m_acceleratorFilter = new AverageFilter[3];

        public void Initialize(MarkerTrackerDesc desc)
        {
            m_markerTrackerDesc = desc;

            // For each axis string an optional "-" is followed by a letter, so "-y" gives sign -1
            // and index 1; a lone "-" makes Substring throw, and an empty string leaves that slot
            // at sign 0 and index 0.
            int start = 0;
            if (desc.XAxis.Length > 0)
            {
                if (desc.XAxis.Substring(0,1) == "-")
                {
                    assignAxisSign[0] = -1;
                    start++;
                }
                else
                {
                    assignAxisSign[0] = 1;
                }
                assignAxis[0] = Axis2Number(desc.XAxis.Substring(start, 1));
            }
            start = 0;
            if (desc.YAxis.Length > 0)
            {
                if (desc.YAxis.Substring(0, 1) == "-")
                {
                    assignAxisSign[1] = -1;
                    start++;
                }
                else
                {
                    assignAxisSign[1] = 1;
                }
                assignAxis[1] = Axis2Number(desc.YAxis.Substring(start, 1));
            }
            start = 0;
            if (desc.ZAxis.Length > 0)
            {
                if (desc.ZAxis.Substring(0, 1) == "-")
                {
                    assignAxisSign[2] = -1;
                    start++;
                }
                else
                {
                    assignAxisSign[2] = 1;
                }
                assignAxis[2] = Axis2Number(desc.ZAxis.Substring(start, 1));
            }

            Initialize();
        }

        public void Initialize()
        {
            if (m_wiimoteCount == 0)
            {
                m_wiimoteCollection.FindAllWiimotes();
            }

            if (m_wiimoteCollection.Count <= m_wiimoteCount)
            {
                ErrorHandler.Report("Invalid WiimoteTracker count, only " + m_wiimoteCollection.Count.ToString() + " Wiimotes found");
                return;
            }

            wm = m_wiimoteCollection.ElementAt(m_wiimoteCount);
            m_wiimoteId = m_wiimoteCount;
            m_wiimoteCount++;
            
            wm.WiimoteChanged += new EventHandler<WiimoteChangedEventArgs>(wm_WiimoteChanged);
            wm.WiimoteExtensionChanged += new EventHandler<WiimoteExtensionChangedEventArgs>(wm_WiimoteExtensionChanged);

            AverageFilterDesc avDesc = new AverageFilterDesc();
            avDesc.numOfValues = 1000;
            for (int i = 0; i < 3; i++)
            {
                m_acceleratorFilter[i] = new AverageFilter();
                m_acceleratorFilter[i].SetFilterDesc(avDesc);
            }

            avDesc = new AverageFilterDesc();
            avDesc.numOfValues = 5;
            for (int i = 0; i < 8; i++)
            {
                m_imagePointsFilter[i] = new AverageFilter();
                m_imagePointsFilter[i].SetFilterDesc(avDesc);
            }
        }

 
        private bool m_isTracking;

        public void StartTracking()
        {
            if (!m_isTracking)
            {
                // Set before connecting so the catch can clear it again; an instance that got no
                // remote also ends in the catch, since Connect is then called on null.
                m_isTracking = true;

                try
                {
                    wm.Connect();
                    wm.SetReportType(InputReport.IRAccel, true);
                    // One LED, numbered after the instance, shows which instance owns the remote.
                    wm.SetLEDs(1 << m_wiimoteId);
                }
                catch
                {
                    ErrorHandler.Report("Cannot connect to Wiimote");
                    m_isTracking = false;
                }
            }
        }

        public void StopTracking()
        {
            if (m_isTracking)
            {
                m_isTracking = false;
                wm.Disconnect();
            }
        }

        MarkerTrackerDesc m_markerTrackerDesc;

        public void RegisterMarkerBody(MarkerBodyDesc markerDesc, IPoseEstimate poseEstimate)
        {
            m_poseEstimate = poseEstimate;
            m_markerBodyDesc = markerDesc;

            // Camera parameters are fixed here: f = 1380 * 0.0035 = 4.83, in the same units the
            // image points are converted to, with the principal point at the centre (512, 384) of
            // 1024x768.
            float f = 1380;
            m_pixelSize = 0.0035f;
            m_resolution = new Vector2(1024, 768);
            m_principalPoint = new Vector2(1024 / 2.0f, 768 / 2.0f);
            f = f * m_pixelSize;

            // No image flip and a scale of 1/1000 on the estimated translation; the axis arrays
            // are the ones Initialize(desc) filled, so that call must come first.
            m_poseEstimate.InitializeCameraParameter(f, false, 1.0f/1000.0f, assignAxis, assignAxisSign);
        }

        private void wm_WiimoteExtensionChanged(object sender, WiimoteExtensionChangedEventArgs args)
        {
            if (args.Inserted)
            {
                // With an extension plugged in, reports also carry its data; on removal the plain
                // IR and accelerometer report is restored.
                wm.SetReportType(InputReport.IRExtensionAccel, true);
            }
            else
            {
                wm.SetReportType(InputReport.IRAccel, true);
            }
        }

        private void wm_WiimoteChanged(object sender, WiimoteChangedEventArgs args)
        {
            WiimoteState ws = args.WiimoteState;
            // The point update runs only when all four IR spots are seen; the accelerometer part
            // below runs on every event.
            if (ws.IRState.IRSensors[0].Found && ws.IRState.IRSensors[1].Found && ws.IRState.IRSensors[2].Found && ws.IRState.IRSensors[3].Found)
            {
                // update points    
                irList.Clear();

                for (int i = 0; i < 4; i++)
                {
                    // Positions are scaled by the resolution and shifted so the image centre is
                    // the origin: an X of 0.75 becomes 768 - 512 = 256.
                    irList.Add(new Vector2((float)(ws.IRState.IRSensors[i].Position.X * m_resolution.X) - m_principalPoint.X, 
                        (float)(ws.IRState.IRSensors[i].Position.Y * m_resolution.Y) - m_principalPoint.Y));
                }

                m_pointLineDist = Single.MaxValue;
                // Twelve calls: each of the six pairs of spots as line ends, times each of the
                // other two as the on-line point; the candidate whose on-line spot falls inside
                // the segment and lies closest to the line wins.
                TestPoints(irList[0], irList[1], irList[2], irList[3]);
                TestPoints(irList[0], irList[1], irList[3], irList[2]);
                TestPoints(irList[0], irList[2], irList[1], irList[3]);
                TestPoints(irList[0], irList[2], irList[3], irList[1]);
                TestPoints(irList[0], irList[3], irList[1], irList[2]);
                TestPoints(irList[0], irList[3], irList[2], irList[1]);
                TestPoints(irList[1], irList[2], irList[0], irList[3]);
                TestPoints(irList[1], irList[2], irList[3], irList[0]);
                TestPoints(irList[1], irList[3], irList[0], irList[2]);
                TestPoints(irList[1], irList[3], irList[2], irList[0]);
                TestPoints(irList[2], irList[3], irList[0], irList[1]);
                TestPoints(irList[2], irList[3], irList[1], irList[0]);

                Vector2 v = m_lineStartPoint - m_freePoint;
                Vector2 w = m_lineEndPoint - m_freePoint;

                // The sign of this cross product tells which side of the line the free point is
                // on; if it is negative the ends are swapped, so start, end and free point keep
                // the same winding.
                if (v.X * w.Y - v.Y * w.X >= 0)
                {
                    isCCW = true;
                }
                else
                {
                    isCCW = false;
                }

                if(!isCCW)
                {
                        Vector2 temp = m_lineEndPoint;
                        m_lineEndPoint = m_lineStartPoint;
                        m_lineStartPoint = temp;
                }

                //setup image points
                m_imagePoints[0].X = m_imagePointsFilter[0].Filter(m_lineStartPoint.X);
                // The order start, on-line, end, free is what Posit pairs with marker points by
                // index, so the marker body must list its points in that order.
                m_imagePoints[0].Y = m_imagePointsFilter[1].Filter(m_lineStartPoint.Y);

                m_imagePoints[1].X = m_imagePointsFilter[2].Filter(m_onLinePoint.X);
                m_imagePoints[1].Y = m_imagePointsFilter[3].Filter(m_onLinePoint.Y);

                m_imagePoints[2].X = m_imagePointsFilter[4].Filter(m_lineEndPoint.X);
                m_imagePoints[2].Y = m_imagePointsFilter[5].Filter(m_lineEndPoint.Y);

                m_imagePoints[3].X = m_imagePointsFilter[6].Filter(m_freePoint.X);
                m_imagePoints[3].Y = m_imagePointsFilter[7].Filter(m_freePoint.Y);

                //now this is in mm
                for (int i = 0; i < 4; i++)
                {
                    // Pixel offsets times pixel size give the same units as f, for example 256 *
                    // 0.0035 = 0.896.
                    m_imagePoints[i] *= m_pixelSize;
                }

                // Posit copies these values under its lock before returning, so this array can be
                // overwritten on the next event.
                m_poseEstimate.UpdateImagePoints(m_imagePoints);
            }

            //setup rotation
            float newX = m_acceleratorFilter[0].Filter(ws.AccelState.Values.X);
            float newY = m_acceleratorFilter[1].Filter(ws.AccelState.Values.Y);
            float newZ = m_acceleratorFilter[2].Filter(ws.AccelState.Values.Z);

            // Angles of the filtered acceleration vector against each axis's perpendicular plane;
            // for X = 1, Y = 0, Z = 1, pitch and tchi are both atan(1) = 0.785 and roll is 0.
            float pitch = (float)Math.Atan(newX / Math.Sqrt(newY * newY + newZ * newZ));
            float roll = (float)Math.Atan(newY / Math.Sqrt(newX * newX + newZ * newZ));
            float tchi = (float)Math.Atan(newZ / Math.Sqrt(newY * newY + newX * newX));

            // Only the identity mapping and the Y/Z swap update Rotation; any other mapping leaves
            // it unchanged, and Rotation.Y is never set here.
            if (assignAxis[0] == 0 && assignAxis[1] == 1 && assignAxis[2] == 2)
            {
                m_Rotation.X = roll;
                m_Rotation.Z = pitch;
            }
            else if (assignAxis[0] == 0 && assignAxis[1] == 2 && assignAxis[2] == 1)
            {
                m_Rotation.X = -tchi;
                m_Rotation.Z = pitch;
            }
        }

        List<Vector2> irList = new List<Vector2>();

        //variables
        Vector2 m_lineStartPoint, m_lineEndPoint, m_onLinePoint, m_freePoint;
        float m_pointLineDist;
        bool isCCW;

        private void TestPoints(Vector2 lineStartPoint, Vector2 lineEndPoint, Vector2 onLinePoint, Vector2 freePoint)
        {
            float dummy;
            // The out value is treated as the on-line point's position along the segment; only
            // values strictly between 0 and 1 qualify, and ties keep the earlier candidate.
            float dist = Extensions.DistanceToLine(onLinePoint, lineStartPoint, lineEndPoint, out dummy);

            if(dummy > 0 && dummy < 1)  //free line
            {
                if(dist < m_pointLineDist)
                {
                    m_pointLineDist = dist;
                    m_lineStartPoint =lineStartPoint;
                    m_lineEndPoint = lineEndPoint;
                    m_onLinePoint = onLinePoint;
                    m_freePoint = freePoint;
                }
            }
        }
    }///end of class
}
