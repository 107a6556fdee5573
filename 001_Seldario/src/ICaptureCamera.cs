using System;

namespace Seldario
{
    /// <summary>
    /// Common surface for capture devices; Initialize must run before StartCapture, and GrabImage
    /// returns IntPtr.Zero when no frame is available.
    /// </summary>
    public interface ICaptureCamera
    {
        void Initialize(CaptureCameraDesc cameraDesc);
        void StartCapture();

        void SetExposure(int value);

        void SetBrightness(int value);

        void SetGain(int value);

        void SetShutter(int value);

        int Width { get; set; }
        int Height { get; set; }

        /// <summary>
        /// The returned pointer refers to camera-owned frame memory and is only meaningful until
        /// the next grab.
        /// </summary>
        IntPtr GrabImage();
        void StopCapture();
        void CloseCamera();


    }
}
