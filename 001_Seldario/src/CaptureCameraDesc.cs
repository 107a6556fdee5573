//---------------------------------------------------------------------------
namespace Seldario
{
    public class CaptureCameraDesc
    {
        /// <summary>
        /// Matching is exact and case-sensitive, and any other string falls back to Y8 without an
        /// error, so "rgb" and a null mode both become Y8.
        /// </summary>
        public void SetColorMode(string mode) {
            switch (mode) {
                case "YUV444":
                    this.colorMode = ColorMode.YUV444;
                    break;
                case "YUV422":
                    this.colorMode = ColorMode.YUV422;
                    break;
                case "YUV411":
                    this.colorMode = ColorMode.YUV411;
                    break;
                case "RGB":
                    this.colorMode = ColorMode.RGB;
                    break;
                case "Y8":
                    this.colorMode = ColorMode.Y8;
                    break;
                case "Y16":
                    this.colorMode = ColorMode.Y16;
                    break;
                default:
                    this.colorMode = ColorMode.Y8;
                    break;
            }
        }

        /// <summary>
        /// These are public fields that are set directly; only colorMode has a setter that parses a
        /// mode name.
        /// </summary>
        public string id;
        public string model;
        public bool flipImage;
        public int width;
        public int height;
        public ColorMode colorMode;
        /// <summary>
        /// The calibration values below are stored as given; this class neither checks them nor
        /// relates them to width and height.
        /// </summary>
        public float focalLengthX;
        public float focalLengthY;
        public float pixelSize;
        public float k1;
        public float k2;
        public float p1;
        public float p2;
        public float principalPointX;
        public float principalPointY;
    }
}
