/*
 * Declares a colour-mode enum and a struct of integer exposure, brightness, gain and shutter
 * values.
 */
namespace Seldario
{
    public enum ColorMode
    {
        YUV444,
        YUV422,
        YUV411,
        RGB,
        Y8,
        Y16
    }

    public struct CaptureCameraSettings
    {
        public int exposure;
        public int brightness;
        public int gain;
        public int shutter;
    }
}
