/*
 * Declares contracts for smoothing single float samples and for marker-based pose tracking, where
 * a tracker registers each marker body with a pose estimator that takes camera settings, marker
 * geometry and image points, and reports position and rotation.
 */
using Emgu.CV.Structure;
using Microsoft.Xna.Framework;
using WiimoteLib;


namespace Seldario
{
	public interface IDataFilter
	{
		void SetFilterDesc(DataFilterDesc desc);

		/// <summary>
		/// Each call takes one sample and returns its filtered value.
		/// </summary>
		float Filter(float inData);
	}

	public interface IMarkerTracker
	{
		void Initialize();

		void RegisterMarkerBody(MarkerBodyDesc markerDesc, IPoseEstimate poseEstimate);
	}

	public interface IPoseEstimate
	{
		void InitializeCameraParameter(
			double focalLengthMM, bool flipImage, float scale, int[] assignAxis, int[] assignAxisSign);

		void InitializeMarkerBody(Vector3[] markerPoints);

		void UpdateImagePoints(Vector2[] imagePoints);

		void GetTransform(out Vector3 position, out Vector3 rotation);

		void StartEstimation();

		void StopEstimation();
	}
}
