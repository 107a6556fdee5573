/*
 * Estimates a marker body's position and rotation from its projected image points, using Emgu CV's
 * POSIT on a background thread. Call InitializeCameraParameter and InitializeMarkerBody, then
 * StartEstimation; after that UpdateImagePoints feeds new points and GetTransform reads the latest
 * result. Points reach the worker through a buffer guarded by m_imagePointsLock with
 * Monitor.Wait/Pulse, and results come back through buffers guarded by m_resultLock. The worker
 * remaps axes, drops sudden position jumps, turns the rotation matrix into angles and unwraps yaw
 * before publishing.
 */
using System;

using static System.Math;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Emgu.CV;
using Emgu.CV.Structure;

using System.Threading;

namespace Seldario
{
    public class Posit : IPoseEstimate
    {
        //------------------------------------
        //Emgu.CV Posit implementation
        //------------------------------------

        IntPtr m_positObject;

        object m_imagePointsLock = new object();

        MCvPoint2D32f[] m_imagePoints;
        Vector2[] m_imagePointsBuffer;
        int m_numOfMarker;

        int[] m_assignAxis = new int[3];
        int[] m_assignAxisSign = new int[3];

        /// <summary>
        /// Set by UpdateImagePoints and cleared by the worker once it copies the buffer, so points
        /// that arrive while POSIT runs are picked up on the next pass without waiting.
        /// </summary>
        bool m_imagePointsUpdate;
        bool m_doPosit;
        Thread m_positThread;

        double m_focalLengthMM;
        bool m_flipImage;
        float m_scale;

        object m_resultLock = new object();
        Vector3 m_positionBuffer;
        Vector3 m_rotationBuffer;

        float[] POSITRot = new float[9];
        float[] POSITTrans = new float[3];

        protected int m_errorCount;
        protected Vector3 m_previousPosition;
        protected Vector3 m_previousRotation;

        /// <summary>
        /// Accumulated multiple of 2π added to yaw, so yaw keeps growing past a full turn instead
        /// of jumping back.
        /// </summary>
        protected float m_YawOffset;

        ~Posit()
        {
            CvInvoke.cvReleasePOSITObject(ref m_positObject);
        }

        //--------------------------
        public void InitializeCameraParameter(double focalLengthMM, bool flipImage, float scale, int[] assingAxis, int[] assignAxisSign)
        {
            m_focalLengthMM = focalLengthMM;
            m_flipImage = flipImage;
            m_scale = scale;

            // The arrays are kept by reference, not copied, so later changes by the caller show up
            // here.
            m_assignAxis = assingAxis;
            m_assignAxisSign = assignAxisSign;
        }


        public void InitializeMarkerBody(Vector3[] markerPoints)
        {
            m_numOfMarker = markerPoints.Length;

            //convert points to EmguCV format
            MCvPoint3D32f[] cameraPoints = new MCvPoint3D32f[m_numOfMarker];
            for (int i = 0; i < m_numOfMarker; i++)
            {
                cameraPoints[i].x = markerPoints[i].X;
                cameraPoints[i].y = markerPoints[i].Y;
                cameraPoints[i].z = markerPoints[i].Z;
            }

            // POSIT pairs image points with these marker points by index, so callers must supply
            // image points in this same order.
            m_positObject = CvInvoke.cvCreatePOSITObject(cameraPoints, m_numOfMarker);
            m_imagePoints = new MCvPoint2D32f[m_numOfMarker];
            m_imagePointsBuffer = new Vector2[m_numOfMarker];
        }

        public void UpdateImagePoints(Vector2[] imagePoints)   
        {    
            lock (m_imagePointsLock)
            {
                // imagePoints must hold at least as many entries as there are marker points.
                for (int i = 0; i < m_numOfMarker; i++)
                {
                    m_imagePointsBuffer[i] = imagePoints[i];
                }
                m_imagePointsUpdate = true;
                Monitor.Pulse(m_imagePointsLock);
            }
        }

        public void GetTransform(out Vector3 position, out Vector3 rotation)
        {
            lock (m_resultLock)
            {
                // Both vectors stay zero until the worker accepts its first frame.
                position = m_positionBuffer;
                rotation = m_rotationBuffer;
            }
        }

        public void StartEstimation()
        {
            m_doPosit = true;
            m_positThread = new Thread(new ThreadStart(PoseEstimate));
            m_positThread.Start();
        }

        /// <summary>
        /// Clears the flag and pulses under the lock, so the worker either sees the flag before it
        /// would wait or is woken from its wait.
        /// </summary>
        public void StopEstimation()
        {
            lock (m_imagePointsLock)
            {
                m_doPosit = false;
                Monitor.Pulse(m_imagePointsLock);
            }
            
        }

        private void PoseEstimate()
        {
            while(m_doPosit)
            {
                lock (m_imagePointsLock)
                {
                    // Waits only when no points are pending; a pending update or a stop request
                    // goes straight on.
                    if (!m_imagePointsUpdate && m_doPosit)
                    {
                        Monitor.Wait(m_imagePointsLock);
                    }

                    for (int i = 0; i < m_numOfMarker; i++)
                    {
                        m_imagePoints[i].x = m_imagePointsBuffer[i].X;
                        m_imagePoints[i].y = m_imagePointsBuffer[i].Y;
                    }
                    m_imagePointsUpdate = false;
                }

                MCvTermCriteria term;
                term.type = Emgu.CV.CvEnum.TERMCRIT.CV_TERMCRIT_ITER | Emgu.CV.CvEnum.TERMCRIT.CV_TERMCRIT_EPS;
                term.epsilon = 0.00001;
                term.max_iter = 500;
                CvInvoke.cvPOSIT(m_positObject, m_imagePoints, m_focalLengthMM, term, POSITRot, POSITTrans);

                if (m_flipImage)
                {
                    POSITTrans[1] *= -1;
                }

                for (int i = 0; i < 3; i++)
                {
                    swapAxis[i] = POSITTrans[i];
                }

                //reassign axis
                for (int i = 0; i < 3; i++)
                {
                    // Output axis i takes source axis m_assignAxis[i] with sign
                    // -m_assignAxisSign[i]; with m_assignAxis {0,2,1} and all signs 1, (tx, ty,
                    // tz) becomes (-tx, -tz, -ty).
                    POSITTrans[i] = -1 * m_assignAxisSign[i] * swapAxis[m_assignAxis[i]];
                }

                //compute estimation error
                float error = SquareError(POSITTrans, m_previousPosition);
                // A squared jump above 5000 from the last accepted position is dropped, for up to
                // 10 frames in a row; an accepted frame resets the count.
                if (error > 5000 && m_errorCount < 10)  // 10 chances for a mistake
                {
                    m_errorCount++;
                    continue;
                }

                Vector3 translation;
                translation.X = (float)POSITTrans[0];
                translation.Y = (float)POSITTrans[1];
                translation.Z = (float)POSITTrans[2];
                // The reference for the jump test is stored before scaling, so the 5000 threshold
                // is in POSIT's units, about 70.7 in distance; it starts at zero, so a far first
                // position is accepted only after ten rejections.
                m_previousPosition = translation;
                m_errorCount = 0;
                translation *= m_scale;

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // Unpacks the row-major nine-element result into the 3x3 array EulerAngles
                        // reads.
                        POSITRot1[i, j] = POSITRot[i * 3 + j];
                    }
                }

                float teta = 0, phi = 0, tchi = 0;
                // Arguments go in the order phi, teta, tchi, so the method's first result, Asin of
                // element [2,0], lands in the local phi and its second result lands in the local
                // teta.
                EulerAngles(POSITRot1, ref phi, ref teta, ref tchi);
                teta -= (float)PI;

                float yawDiff = tchi - m_previousRotation.Y;

                m_previousRotation = new Vector3(teta, tchi, phi);
                // check whether the yaw has spin over
                if (yawDiff > 4.712389)
                {
                    m_YawOffset -= (float)(PI * 2.0);
                }
                if (yawDiff < -4.712389)
                {
                    // Raw tchi lies between -π/2 and 3π/2 and is compared unadjusted; going from
                    // 4.6 to -1.5 gives a diff of -6.1, so the offset rises by 2π and the
                    // published yaw is about 4.78.
                    m_YawOffset += (float)(PI * 2.0);
                }
                tchi += m_YawOffset;

                angle[0] = teta;
                angle[1] = phi;
                angle[2] = tchi;

                for (int i = 0; i < 3; i++)
                {
                    swapAxis[i] = angle[i];
                }
                for (int i = 0; i < 3; i++)
                {
                    // Rotation uses the same axis mapping as translation, but without the extra
                    // -1.
                    angle[i] = m_assignAxisSign[i] * swapAxis[m_assignAxis[i]];
                }

                Vector3 rotation;
                rotation.X = (float)angle[0];
                rotation.Y = (float)angle[1];
                rotation.Z = (float)angle[2];

                // Image flip negates the Y translation before remapping and the X and Z angles
                // after it.
                if (m_flipImage)
                {
                    rotation.X *= -1;
                    rotation.Z *= -1;
                }


                lock (m_resultLock)
                {
                    m_positionBuffer = translation;
                    m_rotationBuffer = rotation;
                }
            }
        }

        float[] swapAxis = new float[3];

        /// <summary>
        /// Squared Euclidean distance between the first three entries of a and b, with no square
        /// root.
        /// </summary>
        private float SquareError(float[] a, Vector3 b)
        {
            double sum;
            sum = Pow(a[0] - b.X, 2);
            sum += Pow(a[1] - b.Y, 2);
            sum += Pow(a[2] - b.Z, 2);

            return (float)sum;
        }

        /// <summary>
        /// Scratch buffers reused by the worker for the rotation matrix and the angle triple.
        /// </summary>
        double[,] POSITRot1 = new double[3, 3];
        float[] angle = new float[3];

        // radian radian radian
        private void EulerAngles(double[,] POSITRot1, ref float teta, ref float phi, ref float tchi)
        {
            /* taking the position of X and Z coordinate into account, there are two solutions,
            both of them are acceptable */
            teta = (float)Asin(POSITRot1[2, 0]);
            // teta comes from Asin and lies in [-π/2, π/2], so Cos(teta) is never negative and
            // this test follows the sign of element [2,2]; when the product is not positive, π is
            // added to Atan's result.
            if (POSITRot1[2, 2] * Cos(teta) > 0)
            {
                phi = (float)Atan(-POSITRot1[2, 1] / POSITRot1[2, 2]);
            }
            else
            {
                phi = (float)(Atan(-POSITRot1[2, 1] / POSITRot1[2, 2]) + PI);
            }
            // Same quadrant choice for tchi, following the sign of element [0,0].
            if (POSITRot1[0, 0] * Cos(teta) > 0)
            {
                tchi = (float)Atan(-POSITRot1[1, 0] / POSITRot1[0, 0]);
            }
            else
            {
                tchi = (float)(Atan(-POSITRot1[1, 0] / POSITRot1[0, 0]) + PI);
            }
        }
    }
}
