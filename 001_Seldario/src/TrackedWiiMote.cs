/*
 * Connects one marker body to a WiiMoteTracker through a Posit pose estimator, with the same call
 * order as the camera device: Initialize, then SetTracker, then SetMarkerBody, which hands the
 * world marker points to the estimator and registers it with the tracker. TransformToVirtualSpace
 * rebuilds the tracker-to-world matrix from the tracker's Euler rotation and the matrix's existing
 * translation before the base transform runs.
 */
using Microsoft.Xna.Framework;

namespace Seldario
{
    public class TrackedWiiMote : TrackedDevice
    {
        private WiiMoteTracker m_tracker = null;
        private MarkerBodyDesc m_markerBodyDesc = null;

        override public void Initialize()
        {
            // the posit class doesn't conform to the IPoseEstimate interface...need to look into this
            m_poseEstimate = new Posit();
        }

        public void SetTracker(WiiMoteTracker tracker)
        {
            m_tracker = tracker;
        }

        public void SetMarkerBody(MarkerBodyDesc markerBody)
        {
            m_markerBodyDesc = markerBody;

            // give pose estimate marker bodies
            Vector3[] vector3 = new Vector3[markerBody.WorldMarker.Count];
            for (int i = 0; i < markerBody.WorldMarker.Count; i++)
                vector3[i] = markerBody.WorldMarker[i];

            m_poseEstimate.InitializeMarkerBody(vector3);

            m_tracker.RegisterMarkerBody(m_markerBodyDesc, m_poseEstimate);
        }

        override public void StartTracking()
        {
            m_tracker.StartTracking();
            m_poseEstimate.StartEstimation();
            base.StartTracking();
        }

        override public void StopTracking()
        {
            m_tracker.StopTracking();
            m_poseEstimate.StopEstimation();
            base.StopTracking();
        }

        override public void TransformToVirtualSpace()
        {
            Vector3 scale;
            Vector3 position;
            Quaternion rotation;
            // Only the position is kept; the old scale and rotation are dropped.
            m_TrackerWorldTransform.Decompose(out scale, out rotation, out position);
            // Rotation.Y is yaw, X is pitch and Z is roll; the rotation is applied before the
            // translation.
            m_TrackerWorldTransform = Matrix.CreateFromYawPitchRoll(m_tracker.Rotation.Y, m_tracker.Rotation.X, m_tracker.Rotation.Z) * 
                                      Matrix.CreateTranslation(position);

            base.TransformToVirtualSpace();
        }
    }
}
