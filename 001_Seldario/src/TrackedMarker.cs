/*
 * Connects one marker body to a TCamTracker through a Posit pose estimator. Initialize creates the
 * estimator, SetTracker stores the tracker, and SetMarkerBody copies the body's world marker
 * points into the estimator and registers both with the tracker, so the calls must come in that
 * order. Starting and stopping drive the tracker first, then the estimator, then the base device.
 */
namespace Seldario
{
    public class TrackedMarker : TrackedDevice
    {
        private TCamTracker m_tracker = null;
        private TCamMarkerBodyDesc m_markerBody = null;

        override public void Initialize()
        {
            // the posit class doesn't conform to the IPoseEstimate interface...need to look into this
            m_poseEstimate = new Posit();
        }
        
        public void SetTracker(TCamTracker tracker)
        {
            m_tracker = tracker;
        }

        /// <summary>
        /// Fails with a null reference if Initialize or SetTracker has not run first.
        /// </summary>
        public void SetMarkerBody(TCamMarkerBodyDesc markerBody)
        {
            m_markerBody = markerBody;

            // give pose estimate marker bodies
            Microsoft.Xna.Framework.Vector3[] vector3 = new Microsoft.Xna.Framework.Vector3[markerBody.WorldMarker.Count];
            for (int i = 0; i < markerBody.WorldMarker.Count; i++)
                vector3[i] = markerBody.WorldMarker[i];

            m_poseEstimate.InitializeMarkerBody(vector3);

            m_tracker.RegisterMarkerBody(m_markerBody, m_poseEstimate);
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

        override public void Filter()
        {
            base.Filter();
        }
    }
}
