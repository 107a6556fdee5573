using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;//Vector2
using System.Xml.Serialization;
using Emgu.CV;
using System.Runtime.InteropServices;

namespace Seldario
{
    /// <summary>
    /// Class that controls a camera to track image features and match those to a MarkerBody
    /// </summary> 
    public class TCamTracker : IMarkerTracker
    {
        // Camera variables
        private ICaptureCamera m_camera = null;                         // algorithms are implemented using a CAM, returns image
        private List<CaptureCameraDesc> m_cameraDescList = null;        // there are some pre-defined Cameras in config file, ReadCameraDesc()
        private CaptureCameraDesc m_cameraDesc = null;                  // initialize one of the pre-defined Cameras to camera variables
        private MarkerTrackerDesc m_tcamDesc = null;                    // extrinsic params
        
        // Tracking variables
        private bool m_isTracking = false;                              // indicates if tracker is tracking
        private Thread m_trackingThread = null;                         // this thread runs our tracking loop
        protected List<TCamMarkerBodyDesc> m_MarkerBodyList = new List<TCamMarkerBodyDesc>();  //  marker body vs camera, to save physical measurement
        private Dictionary<int, IPoseEstimate> m_poseEstimateDict = new Dictionary<int, IPoseEstimate>(); //  posit and posit2 to do pose estimation

        /// <summary>
        /// Tranform matrix to 3D vector space
        /// </summary>
        private int[] assignAxis = new int[3];
        /// <summary>
        /// assign Axises with Image pattern (X, Y or Z)
        /// </summary>
        private int[] assignAxisSign = new int[3];

        public int m_numOfPoints { get; private set; }                  // image points number
        private object imageLock = new object();
        private object m_imagePointsLock = new object();
        /// <summary>
        /// an array for image points 
        /// </summary>
        private Vector2[] imagePoints = new Vector2[255];

        /// <summary>
        /// maximum distance of the middle LED from the line through the bar
        /// </summary>
        private float m_maxLineDistance = 0.03f;
        
        /// <summary>
        /// a dictionary to keep track of recognized image features,  dictionary.key is the device id,  dictionary.value is the 5 (BarStart, IdPoint, BarEnd, FarClip, NearClip) image feature points.
        /// </summary>
        private Dictionary<int, Vector2[]> m_recognizedImagePoints = new Dictionary<int, Vector2[]>();  // store the recognized device id and its 5 elements
        /// <summary>
        /// a dictionary to keep track of recognized image features,  dictionary.key is the device id,  dictionary.value is the 5 (BarStart, IdPoint, BarEnd, FarClip, NearClip) image feature points.
        /// </summary>
        private Dictionary<int, Vector2[]> m_markerImagePointsBuffer = new Dictionary<int, Vector2[]>();

        /// <summary>
        /// return 5 image feature points to outer class
        /// </summary>
        /// <param name="id"> device id</param>
        /// <param name="points"> pass by reference</param>
        public void getImagePoints(int id, ref Vector2[] points)
        {
            // Takes the lock because pose estimation may call from another thread; TrackingLoop
            // writes the buffer under the same lock.
            lock (m_imagePointsLock) // could be used from other thread
            {
                // Copies exactly ImageElements.MAX points, so the caller's array must hold at
                // least that many; an id that was never registered throws from the dictionary
                // lookup.
                for (int i = 0; i < (int)ImageElements.MAX; i++)
                    points[i] = m_markerImagePointsBuffer[id][i];
            }
        }

        public List<TCamMarkerBodyDesc> MarkerDeviceList
        {
            get { return m_MarkerBodyList; }
            set { m_MarkerBodyList = value; }
        }

        /// <summary>
        /// a function used to register each marker body list with a posit object
        /// </summary>
        /// <param name="markerDesc">MarkerBodyDesc()</param>
        /// <param name="poseEstimate">interface of 3D pose estimate</param>
        public void RegisterMarkerBody(MarkerBodyDesc markerDesc, IPoseEstimate poseEstimate)
        {
            // Bodies that are not TCamMarkerBodyDesc are ignored without an error, so they never
            // get a buffer or a pose estimator.
            if (markerDesc is TCamMarkerBodyDesc)
            {
                m_MarkerBodyList.Add((TCamMarkerBodyDesc)markerDesc);
                // The buffer key is the body Id, so registering the same Id twice throws from
                // Dictionary.Add.
                m_markerImagePointsBuffer.Add(markerDesc.Id, new Vector2[(int)ImageElements.MAX]); // every device has 5 points
                // Multiplying the focal length in pixels by the pixel size gives the same units as
                // the undistorted points, which are also scaled by pixelSize.
                double nFocalLength = m_cameraDesc.focalLengthX * m_cameraDesc.pixelSize;
                // Uses m_cameraDesc, m_tcamDesc and the axis arrays, so Initialize(desc) must run
                // before any body is registered.
                poseEstimate.InitializeCameraParameter(nFocalLength, m_cameraDesc.flipImage, m_tcamDesc.Scale, assignAxis, assignAxisSign); //camera and transformation matrix parameters
                m_poseEstimateDict.Add(markerDesc.Id, poseEstimate);
            }
        }

        /// <summary>
        /// Destruction fuction
        /// </summary>
        ~TCamTracker()
        {
            if (m_camera != null)
                m_camera.CloseCamera();
        }

        /// <summary>
        /// Anything other than X, Y or Z maps to 0, so a bad axis letter is treated as X.
        /// </summary>
        private int Axis2Number(string s)
        {
            s = s.ToUpper();
            switch (s)
            {
                case "X": return 0;
                case "Y": return 1;
                case "Z": return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Initialize tracker with MarkerTrackerDesc
        /// </summary>
        /// <param name="desc"></param>
        public void Initialize(MarkerTrackerDesc desc)
        {
            m_tcamDesc = desc;
            int i = 0;
            if (desc.XAxis.Length > 0)
            {
                // A leading "-" flips the sign and moves the read index to the next character;
                // "-Y" gives sign -1 and axis 1.
                if (desc.XAxis.Substring(0, 1) == "-")
                {
                    assignAxisSign[0] = -1;
                    i += 1;
                }
                else
                    assignAxisSign[0] = 1;
                assignAxis[0] = Axis2Number(desc.XAxis.Substring(i, 1));
            }
            i = 0;
            if (desc.YAxis.Length > 0)
            {
                if (desc.YAxis.Substring(0, 1) == "-")
                {
                    assignAxisSign[1] = -1;
                    i += 1;
                }
                else
                    assignAxisSign[1] = 1;
                assignAxis[1] = Axis2Number(desc.YAxis.Substring(i, 1));
            }
            i = 0;
            if (desc.ZAxis.Length > 0)
            {
                if (desc.ZAxis.Substring(0, 1) == "-")
                {
                    assignAxisSign[2] = -1;
                    i += 1;
                }
                else
                    assignAxisSign[2] = 1;
                assignAxis[2] = Axis2Number(desc.ZAxis.Substring(i, 1));
            }
            // Camera setup runs after the axis mapping, so the mapping is ready before bodies
            // register.
            Initialize();
        }

        /// <summary>
        /// Initialize camera settings
        /// </summary>
        public void Initialize()
        {
            m_cameraDescList = ConfigReader.ReadCameraDesc();
            // The camera is picked by a fixed id; if no config entry matches, m_cameraDesc stays
            // null and the next line throws.
            string sCameraType = "dragonfly 1024x768";

            // select camera info
            foreach (CaptureCameraDesc cameraDesc in m_cameraDescList)
            {
                if (cameraDesc.id == sCameraType)
                {
                    m_cameraDesc = cameraDesc;
                    break;
                }
            }

            // initialize camera
            if (m_cameraDesc.model == "DragonFly"
                || m_cameraDesc.model == "FireFlyMV")
                m_camera = new PGRFlyCaptureCamera(); //DragonFly  FireFlyMV

            int nImageWidth = m_cameraDesc.width;
            int nImageHeight = m_cameraDesc.height;

                // If the model is neither DragonFly nor FireFlyMV, m_camera is still null here.
                m_camera.Initialize(m_cameraDesc);
                m_camera.SetExposure(472);
                m_camera.SetBrightness(1);
                m_camera.SetGain(50);
                m_camera.SetShutter(150);
        }

        /// <summary>
        /// Start a thread for tracking loop
        /// </summary>
        public void StartTracking()
        {
            if (!m_isTracking)
            {
                m_isTracking = true;
                m_camera.StartCapture();
                m_trackingThread = new Thread(TrackingLoop);
                m_trackingThread.Start();
            }
        }

        /// <summary>
        /// Stop tracking thread
        /// </summary>
        public void StopTracking()
        {
            if (m_isTracking)
            {
                m_isTracking = false;
                // wait for the tracking thread to finish
                do { } while (m_trackingThread.IsAlive);
                // Capture is stopped only after the loop has exited, so GrabImage is not called on
                // a stopped camera.
                m_camera.StopCapture();
            }
        }

        /// <summary>
        /// Tracking thread loop() method, to grab image, undistort image, find image features, do pose estimates
        /// </summary>
        public void TrackingLoop()
        {
            MCvPoint2D32f[] imageMarkers = new MCvPoint2D32f[255];
            IntPtr storage;
            storage = new IntPtr();
            // A single storage is reused for every frame, cleared after each frame and released
            // when the loop ends.
            storage = CvInvoke.cvCreateMemStorage(1000);
           
            while (m_isTracking)
            {
                MIplImage image = new MIplImage();
                // getting one frame
                IntPtr iplImage;
                iplImage = new IntPtr();
                MCvSize imageSize = new MCvSize(m_cameraDesc.width, m_cameraDesc.height);
                // Only a header is allocated for every frame; its data pointer is then set to the
                // camera's buffer.
                iplImage = CvInvoke.cvCreateImageHeader(imageSize, Emgu.CV.CvEnum.IPL_DEPTH.IPL_DEPTH_8U, 1);
                image = (MIplImage)Marshal.PtrToStructure(iplImage, typeof(MIplImage));                
                image.imageData = m_camera.GrabImage();
                // Writes the patched header back so that OpenCV reads the camera data.
                Marshal.StructureToPtr(image, iplImage, false);
                
                int numOfPoints = 0;
                double nThreshold2 = 100;
                int nNumOfContours, nLowerThresArea, nUpperThreshArea, nArea;
                MCvSeq contour;
                contour = new MCvSeq();

                // This value is passed to cvFindContours as the header size argument.
                int nMaximumSize = 88; //maximum 80x88

                //binarization for original gray image
                IntPtr grayImage = CvInvoke.cvCreateImage(new MCvSize() { height = image.height, width = image.width }, Emgu.CV.CvEnum.IPL_DEPTH.IPL_DEPTH_8U, 1);
                // Pixels brighter than 100 become 255 and all others 0, so only bright LEDs are
                // left as blobs.
                CvInvoke.cvThreshold(iplImage, grayImage, nThreshold2, 255, Emgu.CV.CvEnum.THRESH.CV_THRESH_BINARY);

                //find contours using binarized image
                IntPtr rawContour = new IntPtr();
                CvInvoke.cvFindContours(grayImage, storage, ref rawContour, nMaximumSize,
                                        Emgu.CV.CvEnum.RETR_TYPE.CV_RETR_EXTERNAL, Emgu.CV.CvEnum.CHAIN_APPROX_METHOD.CV_CHAIN_APPROX_SIMPLE,
                                        new MCvPoint(0, 0));

                // The cap of 255 matches the imageMarkers and imagePoints arrays, so extra
                // contours are ignored.
                while (rawContour != IntPtr.Zero && numOfPoints < 255)
                {
                    contour = (MCvSeq)Marshal.PtrToStructure(rawContour, typeof(MCvSeq));
                    nLowerThresArea = 3584; nUpperThreshArea = 512;
                    // Masks bits 9 to 11 of the sequence flags and keeps only contours whose
                    // masked value equals 512.
                    if ((nArea = (contour.flags & nLowerThresArea)) == nUpperThreshArea)
                    {
                        nNumOfContours = contour.total;
                        // cvFitEllipse2 needs at least 5 points, so the ellipse centre is used
                        // only from 6 points upward. Smaller contours use the centre of their
                        // bounding box, and contours with more than 35 points are dropped.
                        if (nNumOfContours >= 6 && nNumOfContours <= 35)
                        {
                            MCvBox2D box = CvInvoke.cvFitEllipse2(rawContour);      // ellipse defined by a rotated rectangle.
                            imageMarkers[numOfPoints].x = (float)box.center.x;
                            imageMarkers[numOfPoints].y = (float)box.center.y;
                            numOfPoints++;
                        }
                        else if (nNumOfContours <= 35)
                        {
                            MCvRect rect = CvInvoke.cvBoundingRect(rawContour, true);  // quadrangle defined by width and height.
                            imageMarkers[numOfPoints].x = rect.x + rect.width / 2f;
                            imageMarkers[numOfPoints].y = rect.y + rect.height / 2f;
                            numOfPoints++;
                        }
                    }

                    rawContour = contour.h_next;
                }

                // free some cache
                CvInvoke.cvReleaseImage(ref grayImage);
                // Only the header is released; the pixels belong to the camera.
                CvInvoke.cvReleaseImageHeader(ref iplImage);
                CvInvoke.cvClearMemStorage(storage);

                // After this call the points are relative to the principal point and in pixelSize
                // units, not in pixels.
                UndistortImagePoints(ref imageMarkers, numOfPoints);

                // update points
                m_numOfPoints = numOfPoints;
              
                for (int i = 0; i < numOfPoints; i++)
                {
                    imagePoints[i].X = imageMarkers[i].x;
                    imagePoints[i].Y = imageMarkers[i].y;
                }

                DetectBodyElements(); //detect LED(barID) according to the unit vector direction: BarRecognized, MarkerRecognized
                    // The pose caches are fed only from bodies found in this frame.
                    m_recognizedImagePoints.Clear();
                    while (m_recognizedElements.Count > 0)
                    {
                        int barId = m_recognizedElements[0];
                        m_recognizedElements.RemoveAt(0);
                        // FindBody consumes m_remainingPoints, which DetectBodyElements filled
                        // from the points that were not bars.
                        FindBody(barId);
                    }

                    // update poseEstimate cache
                    foreach (KeyValuePair<int, Vector2[]> point in m_recognizedImagePoints)
                    {
                            lock (m_imagePointsLock)
                                m_markerImagePointsBuffer[point.Key] = point.Value;
                            // This loop sends the same array ImageElements.MAX times.
                            for (int i = 0; i < (int)ImageElements.MAX; i++)
                                m_poseEstimateDict[point.Key].UpdateImagePoints(point.Value);
                    }
                    m_recognizedImagePoints.Clear(); // clear it for the next round
            }
            CvInvoke.cvReleaseMemStorage(ref storage);
        }

        /// <summary>
        /// Undistortion for int the image plane points
        /// </summary>
        /// <param name="imageMarkers"> pointer reference</param>
        /// <param name="numOfPoints"> number of points</param>
        private void UndistortImagePoints(ref Emgu.CV.MCvPoint2D32f[] imageMarkers, int numOfPoints)
        {
            for (int i = 0; i < numOfPoints; i++)
            {
                //Undistortions: original image coordinates to ideal image coordinates
                //Inverse model
                //reference to Intel openCV pdf
                MCvPoint2D32f pointBuffer = imageMarkers[i];
                
                float cx = (float)m_cameraDesc.principalPointX;
                float cy = (float)m_cameraDesc.principalPointY;
                float fx = (float)m_cameraDesc.focalLengthX;
                float fy = (float)m_cameraDesc.focalLengthY;
                float ifx = 1 / fx;
                float ify = 1 / fy;
                // The coefficients are negated so that the forward distortion formula gives an
                // approximate inverse.
                float k1 = -(float)m_cameraDesc.k1;
                float k2 = -(float)m_cameraDesc.k2;
                float p1 = -(float)m_cameraDesc.p1;
                float p2 = -(float)m_cameraDesc.p2;

                // compensate distortion
                float _x, _y, _y2, r2, radial, radialCross, tang1, tang2, tang3, icdist;
                _y = (pointBuffer.y - cy) * ify;
                _y2 = _y * _y;
                radial = 1 + (k1 + k2 * _y2) * _y2;
                radialCross = 2 * k2 * _y2;
                tang1 = 2 * p1 * _y;
                tang2 = 3 * p1 * _y2;
                tang3 = p2 * _y2;

                _x = (pointBuffer.x - cx) * ifx;
                r2 = _x * _x;

                icdist = (k1 + k2 * r2) * r2 + radial + radialCross * r2;

                float xd0 = fx * (_x * (icdist + tang1) + tang3 + 3 * p2 * r2) + cx;
                float yd0 = fy * (_y * (icdist + 2 * p2 * _x) + tang2 + p1 * r2) + cy;

                pointBuffer.x = xd0;
                pointBuffer.y = yd0;
                // Recentres on the principal point and converts pixels to metric units;
                // m_maxLineDistance and the bar sizes are in these units.
                pointBuffer.x -= (float)m_cameraDesc.principalPointX;
                pointBuffer.y -= (float)m_cameraDesc.principalPointY;
                pointBuffer.x *= (float)m_cameraDesc.pixelSize;
                pointBuffer.y *= (float)m_cameraDesc.pixelSize;

                imageMarkers[i] = pointBuffer;
            }

        }

        /// <summary>
        /// s struct for sorting vector with distance
        /// </summary>
        public struct MarkerVector
        {
            public Vector2 marker;
            public float distance;
        }

        /// <summary>
        /// List for remaining points,not in list
        /// </summary>
        private List<Vector2> m_remainingPoints = new List<Vector2>();   

        /// <summary>
        /// a list for marker vectors
        /// </summary>
        private List<Vector2> m_markerVector = new List<Vector2>();  //image point vectors

        /// <summary>
        /// a list for recognized body elements, such as: barID, wandID
        /// </summary>
        private List<int> m_recognizedElements = new List<int>();

        /// <summary>
        /// Detecting bar helper fuction
        /// </summary>
        private void DetectBodyElements()
        {
            // Reads m_numOfPoints and imagePoints, which this thread wrote just before, so no lock
            // is needed here.
            int numOfPoints = m_numOfPoints;
            Vector2[] imagePoints = this.imagePoints;
             //  1.read all the points 
             //  2.compute distance between all points
             //  3.distance in ascending order
            // 1. Find BarID: check line lengths between all triplets of points to find id points
            foreach (TCamMarkerBodyDesc body in m_MarkerBodyList)
            {
                // Flags are reset every frame, so a body counts as seen only if it is found again.
                body.BarRecognized = false;
            }

            m_remainingPoints.Clear();
            if (numOfPoints >= 3)
            {
                m_markerVector.Clear();
                for (int nIndex = 0; nIndex < numOfPoints; nIndex++)
                    m_markerVector.Add(imagePoints[nIndex]);

                // Each pass either removes three points for a found bar or moves the first point
                // to the remaining list, so the loop always ends.
                while (m_markerVector.Count >= 3)
                {
                    int k = 0;
                    List<MarkerVector> tempDistance = new List<MarkerVector>();
                    tempDistance.Clear();
                    MarkerVector mtempBuffer = new MarkerVector();
                    mtempBuffer.marker = m_markerVector[k];  // now this tempVector is a starting point
                    mtempBuffer.distance = 0;
                    tempDistance.Add(mtempBuffer);
                    for (int i = k + 1; i < m_markerVector.Count; i++)
                    {
                        mtempBuffer.marker = m_markerVector[i];
                        // Sorts the other points by their distance to the first point, keeping the
                        // first point at index 0 with distance 0.
                        mtempBuffer.distance = (tempDistance[0].marker - mtempBuffer.marker).Length();   // we have 2D coordinates in imagePoints
                            int insertIndex = 0;
                            while (tempDistance[insertIndex].distance < mtempBuffer.distance)
                            {
                                insertIndex++;
                                if (insertIndex == tempDistance.Count)
                                    break;
                            }
                            if (insertIndex == tempDistance.Count)
                                tempDistance.Add(mtempBuffer);
                            else
                                tempDistance.Insert(insertIndex, mtempBuffer);
                    }
                    //The body element is made of 3 LEDs, so find 2 other points
                         //m_recognizedElements is a global variable records all barIDs in markerbody list.
                    bool recognition = ProcessVector(ref tempDistance); 
                    if (!recognition) //add those image points to remainning points. will be used in Find Body() to detect 4-element marker
                    {                                   
                        m_remainingPoints.Add(m_markerVector[k]);
                        m_markerVector.RemoveAt(k);    // do not use Remove(), but use RemoveAt() since only image points in list                
                    }
                }
                
                // Fewer than three points are left here, which is too few for a bar, so they
                // become candidates for the clip points.
                while (m_markerVector.Count > 0)
                {
                    m_remainingPoints.Add(m_markerVector[0]);
                    m_markerVector.RemoveAt(0);
                }                        
            }
        }

      
        /// <summary>    
        /// Sorts the marker distances for one tempVector Marker.
        /// each bar element has three LED points
        /// </summary>
        /// <param name="vector"> tempVector</param>
        /// <returns></returns>
        public bool ProcessVector(ref List<MarkerVector> tVector)
        {
            // Index 0 is always the starting point; the nearest partners are tried first, and the
            // first match wins.
            for (int j1 = 1; j1 < tVector.Count - 1; j1++)
            {
                for (int j2 = j1 + 1; j2 < tVector.Count; j2++)
                {
                    bool recognitionResult = TestMarkers(tVector[0].marker, tVector[j1].marker, tVector[j2].marker);
                    if (recognitionResult == true)
                        return true;
                }
            }           
            return false;
        }
      
        /// <summary>
        /// Tests if three Vectors create a unit vector.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <returns>if these three points are a valid marker</returns>
        public bool TestMarkers(Vector2 a, Vector2 b, Vector2 c)
        {
            double ab, ac, bc;
            int marker = 0, start = 0, end = 0;
            Vector2[] marker3 = new Vector2[3];
            marker3[0] = a;
            marker3[1] = b;
            marker3[2] = c;

            ab = (marker3[1] - marker3[0]).Length();
            ac = (marker3[2] - marker3[0]).Length();
            bc = (marker3[2] - marker3[1]).Length();

            // The longest side joins the two bar ends; the third point is the candidate middle
            // LED. On ties the first branch wins.
            if (ab >= ac && ab >= bc)
            {
                marker = 0; start = 1; end = 2;
            }
            else if (ac >= ab && ac >= bc)
            {
                marker = 0; start = 2; end = 1;
            }
            else if (bc >= ab && bc >= ac)
            {
                marker = 1; start = 2; end = 0;
            }

            Vector2 AB = marker3[start] - marker3[marker]; //AB:=a-b;
            Vector2 AC = marker3[end] - marker3[marker]; //AC:=a-c;

            float AB_Dot = Vector2.Dot(AB, AB);   //AB*AB  AB:=a-b   dot production=x1x2+y1y2
            // Projects onto the line between the ends; distance is how far the third point lies
            // from that line.
            float DotResult = Vector2.Dot(AC, AB/AB_Dot); //DotResult := (a-c)*(a-b) / ( (a-b)*(a-b) );
            Vector2 Temp = marker3[end] - (marker3[marker] + (DotResult * AB));  //c-(b+DotResult*a-b)
            float distance = Temp.Length();   // sqrt( temp.x*temp.x+temp.y*temp.y )  
            
            if (distance <= m_maxLineDistance)
            {
                // Swaps the ends so that the middle point lies nearer to `marker` than to `start`.
                if ((marker3[end] - marker3[marker]).Length() > (marker3[end] - marker3[start]).Length())
                {
                    int exchg = marker; marker = start; start = exchg;
                }

                float ls = (marker3[start] - marker3[marker]).Length();
                // Ratio of the middle offset to the bar length, which is compared with IdMarker;
                // for example 0.3 matches IdMarker 0.3 within ±0.03.
                float lm = (marker3[end] - marker3[marker]).Length() / (marker3[start] - marker3[marker]).Length();

                // find the TCamBodyDesc that this sensor belongs to
                float fMarkerVariance = 0.03f;
                for (int i = 0; i < m_MarkerBodyList.Count; i++)
                {
                    TCamMarkerBodyDesc body = m_MarkerBodyList[i];
                    float fFocalLength = (float)m_cameraDesc.focalLengthX * (float)m_cameraDesc.pixelSize;
                    // Projected length at NearClip is the largest bar allowed; barSizeMax is
                    // computed but not used.
                    float barSize = fFocalLength * body.BarLength / body.NearClip;
                    float barSizeMax = fFocalLength * body.BarLength / body.FarClip;
                    if (body.IdMarker - fMarkerVariance <= lm && lm <= body.IdMarker + fMarkerVariance && ls < barSize)
                    {
                        body.BarRecognized = true;
                        body.IdPoint = marker3[end];
                        body.StartLinePoint = marker3[marker];
                        body.EndLinePoint = marker3[start];
                        m_recognizedElements.Add(i);
                        // Removes the points by value, so identical duplicate points could remove
                        // a different entry.
                        m_markerVector.Remove(a);
                        m_markerVector.Remove(b);
                        m_markerVector.Remove(c);
                        return true;
                    }
                }
                 return false;
            }
                   
            return false;
        }

        /// <summary>
        /// Reconstructs 4 elements from a valid marker.
        /// </summary>
        /// <param name="barId"></param>
        public void FindBody(int barId)
        {
            TCamMarkerBodyDesc b = m_MarkerBodyList[barId];

            Vector2 startPoint = b.StartLinePoint;
            Vector2 endPoint = b.EndLinePoint;
            // This value is not used below.
            Vector2 barPoint = startPoint + b.CrossPoint * (endPoint - startPoint);

            Vector2 MarkerPoint1 = Vector2.Zero, MarkerPoint2 = Vector2.Zero;
            bool endPointFound = false;
            b.MarkerRecognized = false;

            float fFocalLength = (float)m_cameraDesc.focalLengthX * (float)m_cameraDesc.pixelSize;
            float maxBarSize = fFocalLength * b.BarLength / b.NearClip;
            float minBarSize = fFocalLength * b.BarLength / b.FarClip;
            Vector2 barVector = startPoint - endPoint;  //c-d;  1 is the starter lower point, 2 is the upper point
            barVector.Normalize();

            //search for second bar point
            if (m_remainingPoints.Count > 1)
            {
                for (int i = 0; i < (int)(m_remainingPoints.Count - 1); i++)
                {
                    for (int j = i + 1; j < m_remainingPoints.Count; j++)
                    {
                        Vector2 p1 = m_remainingPoints[i];
                        Vector2 p2 = m_remainingPoints[j];
                        Vector2 bar2Vector = p2 - p1;//b-c
                        Vector2 center = p1 + 0.5f * (p2 - p1);
                        Vector2 intersect1 = p1; Vector2 V1 = p2 - p1;//line1
                        Vector2 intersect2 = startPoint; Vector2 V2 = endPoint - startPoint;//line2
                        float t1, t2;
                        // Standard segment intersection: a zero cross product means the lines are
                        // parallel, and t = -1 then rejects the pair.
                        float V2Cross = V2.Y * V1.X - V2.X * V1.Y;
                        if (V2Cross != 0)
                        {
                            t2 = ((intersect2.X * V1.Y) + (intersect1.Y * V1.X) - (intersect1.X * V1.Y) - (intersect2.Y * V1.X));
                            t2 = t2 / V2Cross;
                        }
                        else
                            t2 = -1;
                        intersect2 = m_remainingPoints[i]; V2 = m_remainingPoints[j] - m_remainingPoints[i];//line2
                        intersect1 = startPoint; V1 = endPoint - startPoint;//line1
                        V2Cross = V2.Y * V1.X - V2.X * V1.Y;
                        if (V2Cross != 0)
                        {
                            t1 = ((intersect2.X * V1.Y) + (intersect1.Y * V1.X) - (intersect1.X * V1.Y) - (intersect2.Y * V1.X));
                            t1 = t1 / V2Cross;
                        }
                        else
                            t1 = -1;

                        // Both parameters lie in (0,1) only when the pair's segment crosses the
                        // bar segment.
                        if (t1 > 0 && t1 < 1 && t2 > 0 && t2 < 1) //two control points
                        {
                            //clockwise angle if a>0, counter-clockwise if a<0
                            float angleBar = (float)Math.PI + (float)Math.Atan2((startPoint - center).Y, (startPoint - center).X);
                            float angle1 = (float)Math.PI + (float)Math.Atan2((m_remainingPoints[i] - center).Y, (m_remainingPoints[i] - center).X);
                            float angle2 = (float)Math.PI + (float)Math.Atan2((m_remainingPoints[j] - center).Y, (m_remainingPoints[j] - center).X);
                            if (angleBar >= Math.PI)
                            {
                                if (angle2 < angleBar && angle2 > angleBar - Math.PI)
                                {
                                    MarkerPoint1 = m_remainingPoints[i];
                                    MarkerPoint2 = m_remainingPoints[j];
                                }
                                else
                                {
                                    MarkerPoint1 = m_remainingPoints[j];
                                    MarkerPoint2 = m_remainingPoints[i];
                                }
                            }
                            else
                            {
                                if (angle1 > angleBar && angle1 < angleBar + Math.PI)
                                {
                                    MarkerPoint1 = m_remainingPoints[i];
                                    MarkerPoint2 = m_remainingPoints[j];
                                }
                                else
                                {
                                    MarkerPoint1 = m_remainingPoints[j];
                                    MarkerPoint2 = m_remainingPoints[i];
                                }
                            }
                            float barLength = bar2Vector.Length();
                            if (barLength < maxBarSize)
                            {
                                endPointFound = true;
                                // Setting both indices to Count ends both loops after the first
                                // crossing pair that is short enough.
                                i = j = m_remainingPoints.Count; // break outer loops.  m_remainingPoints is a List<Vector2>
                            }
                        }
                    }
                    
                }
            }

            if (endPointFound)
            {
                b.MarkerRecognized = true;
                // cache new image points
                if (m_recognizedImagePoints.ContainsKey(m_MarkerBodyList[barId].Id))
                {
                    m_recognizedImagePoints.Remove(m_MarkerBodyList[barId].Id);
                    return;
                }
                Vector2[] newElements = new Vector2[(int)ImageElements.MAX];
                newElements[(int)ImageElements.BarStart] = b.StartLinePoint;
                newElements[(int)ImageElements.BarEnd] = MarkerPoint1;
                newElements[(int)ImageElements.NearClip] = b.EndLinePoint;
                newElements[(int)ImageElements.FarClip] = MarkerPoint2;
                newElements[(int)ImageElements.IdPoint] = b.IdPoint;
                m_recognizedImagePoints.Add(m_MarkerBodyList[barId].Id, newElements);   // save the 5 points for pose estimation                   

            }
        }//end of FindBody()

    }
}
