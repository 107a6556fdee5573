/*
 * Drives a camera through the native FlyCapture library behind ICaptureCamera, using P/Invoke
 * declarations plus the enums and structs they marshal. Initialize creates a context, opens camera
 * index 0, prints its model and allocates a 24-bit DIB buffer for an RGB image. StartCapture picks
 * a video mode from the description and starts at 30 frames per second; GrabImage then returns
 * each raw frame's pointer until StopCapture, and CloseCamera destroys the context. The context
 * handle, the last return code and the doCapture flag are shared by these calls. Every failure
 * goes through reportError and the method returns early, so later calls run on whatever state had
 * been set up to that point.
 */
using System;
using System.Runtime.InteropServices;
using Tgex;


namespace Seldario
{
#region Class definition
    public enum FlyCaptureCameraModel
    {
        FLYCAPTURE_FIREFLY,
        FLYCAPTURE_DRAGONFLY,
        FLYCAPTURE_AIM,
        FLYCAPTURE_SCORPION,
        FLYCAPTURE_TYPHOON,
        FLYCAPTURE_FLEA,
        FLYCAPTURE_DRAGONFLY_EXPRESS,
        /// <summary>
        /// The unknown model is given -1 so that it stays apart from the values counted up from 0.
        /// </summary>
        FLYCAPTURE_UNKNOWN = -1
    }

    public enum FlyCaptureCameraType
    {
        FLYCAPTURE_BLACK_AND_WHITE,
        FLYCAPTURE_COLOR
    } 

    public enum FlyCaptureProperty
    {
        FLYCAPTURE_BRIGHTNESS,
        FLYCAPTURE_AUTO_EXPOSURE,
        FLYCAPTURE_SHARPNESS,
        FLYCAPTURE_WHITE_BALANCE,
        FLYCAPTURE_HUE,
        FLYCAPTURE_SATURATION,
        FLYCAPTURE_GAMMA,
        FLYCAPTURE_IRIS,
        FLYCAPTURE_FOCUS,
        FLYCAPTURE_ZOOM,
        FLYCAPTURE_PAN,
        FLYCAPTURE_TILT,
        FLYCAPTURE_SHUTTER,
        FLYCAPTURE_GAIN,
        FLYCAPTURE_TRIGGER_DELAY,
        FLYCAPTURE_FRAME_RATE,
        FLYCAPTURE_SOFTWARE_WHITEBALANCE,
        FLYCAPTURE_TEMPERATURE
    }

    /// <summary>
    /// Values are explicit and not in size order; the enum reaches flycaptureStart as a plain
    /// integer, so each value has to equal the one the native library uses.
    /// </summary>
    public enum FlyCaptureVideoMode
    {
        FLYCAPTURE_VIDEOMODE_160x120YUV444 = 0,
        FLYCAPTURE_VIDEOMODE_320x240YUV422 = 1,
        FLYCAPTURE_VIDEOMODE_640x480YUV411 = 2,
        FLYCAPTURE_VIDEOMODE_640x480YUV422 = 3,
        FLYCAPTURE_VIDEOMODE_640x480RGB = 4,
        FLYCAPTURE_VIDEOMODE_640x480Y8 = 5,
        FLYCAPTURE_VIDEOMODE_640x480Y16 = 6,
        FLYCAPTURE_VIDEOMODE_800x600YUV422 = 17,
        FLYCAPTURE_VIDEOMODE_800x600RGB = 18,
        FLYCAPTURE_VIDEOMODE_800x600Y8 = 7,
        FLYCAPTURE_VIDEOMODE_800x600Y16 = 19,
        FLYCAPTURE_VIDEOMODE_1024x768YUV422 = 20,
        FLYCAPTURE_VIDEOMODE_1024x768RGB = 21,
        FLYCAPTURE_VIDEOMODE_1024x768Y8 = 8,
        FLYCAPTURE_VIDEOMODE_1024x768Y16 = 9,
        FLYCAPTURE_VIDEOMODE_1280x960YUV422 = 22,
        FLYCAPTURE_VIDEOMODE_1280x960RGB = 23,
        FLYCAPTURE_VIDEOMODE_1280x960Y8 = 10,
        FLYCAPTURE_VIDEOMODE_1280x960Y16 = 24,
        FLYCAPTURE_VIDEOMODE_1600x1200YUV422 = 50,
        FLYCAPTURE_VIDEOMODE_1600x1200RGB = 51,
        FLYCAPTURE_VIDEOMODE_1600x1200Y8 = 11,
        FLYCAPTURE_VIDEOMODE_1600x1200Y16 = 52,
        FLYCAPTURE_VIDEOMODE_CUSTOM = 15,
        FLYCAPTURE_VIDEOMODE_ANY = 16,
        FLYCAPTURE_NUM_VIDEOMODES = 23
    }

    public enum FlyCaptureFrameRate
    {
        /// <summary>
        /// Values count up from 0, so FRAMERATE_30 is 4 and NUM_FRAMERATES is 9, the number of
        /// rates above it.
        /// </summary>
        FLYCAPTURE_FRAMERATE_1_875,
        FLYCAPTURE_FRAMERATE_3_75,
        FLYCAPTURE_FRAMERATE_7_5,
        FLYCAPTURE_FRAMERATE_15,
        FLYCAPTURE_FRAMERATE_30,
        FLYCAPTURE_FRAMERATE_50,
        FLYCAPTURE_FRAMERATE_60,
        FLYCAPTURE_FRAMERATE_120,
        FLYCAPTURE_FRAMERATE_240,
        FLYCAPTURE_NUM_FRAMERATES,
        FLYCAPTURE_FRAMERATE_CUSTOM,
        FLYCAPTURE_FRAMERATE_ANY
    }

    public struct FlyCaptureInfo
    {
        public int SerialNumber;
        public FlyCaptureCameraType CameraType;
        public FlyCaptureCameraModel CameraModel;
        /// <summary>
        /// Marshalled as a fixed 512-character buffer inside the struct rather than as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string pszModelString;           // model string
    }

    public enum FlyCapturePixelFormat
    {
        /// <summary>
        /// Most formats are single distinct bits; BGR and BGRU use values outside that range.
        /// </summary>
        FLYCAPTURE_MONO8 = 0x1,
        FLYCAPTURE_411YUV8 = 0x2,
        FLYCAPTURE_422YUV8 = 0x4,
        FLYCAPTURE_444YUV8 = 0x8,
        FLYCAPTURE_RGB8 = 0x10,
        FLYCAPTURE_MONO16 = 0x20,
        FLYCAPTURE_RGB16 = 0x40,
        FLYCAPTURE_S_MONO16 = 0x80,
        FLYCAPTURE_S_RGB16 = 0x100,
        FLYCAPTURE_RAW8 = 0x200,
        FLYCAPTURE_RAW16 = 0x400,
        FLYCAPTURE_BGR = 0x10000001,
        FLYCAPTURE_BGRU = 0x10000002,
        FCPF_FORCE_QUADLET = 0x7FFFFFFF
    }

    public enum FlyCaptureImageFileFormat
    {
        FLYCAPTURE_FILEFORMAT_PGM,
        FLYCAPTURE_FILEFORMAT_PPM,
        FLYCAPTURE_FILEFORMAT_BMP,
        FLYCAPTURE_FILEFORMAT_JPG,
        FLYCAPTURE_FILEFORMAT_PNG,
        FLYCAPTURE_FILEFORMAT_RAW
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order the native struct expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FlyCaptureTimestamp
    {
        public uint ulSeconds;        /** Seconds                   */
        public uint ulMicroSeconds;   /** Microseconds              */
        public uint ulCycleSeconds;   /** Cycle seconds             */
        public uint ulCycleCount;     /** Cycle count               */
        public uint ulCycleOffset;    /** Cycle offset              */
    }
    
    [StructLayout(LayoutKind.Sequential)]
    public struct FlyCaptureImage
    {
        public int iRows;             /** Number of rows in the image*/
        public int iCols;             /** Number of columns in the image */
        public int iRowInc;           /** Row increment of the image */
        public int videoMode;
        public FlyCaptureTimestamp timeStamp;    
        /// <summary>
        /// Points at native frame memory; the pointer is only read here and never freed.
        /// </summary>
        public unsafe byte* pData;              /** pointer to the image data.*/
        /// <summary>
        /// A struct bool is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        public bool bStippled;              /** whether the image data is stippled or not */
        public FlyCapturePixelFormat pixelFormat;
        public long ulReserved;
    }

    /// <summary>
    /// The fields add up to 40 bytes, nine 4-byte ints and two 2-byte shorts; that is the size
    /// written into biSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public Int16 biPlanes;
        public Int16 biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        /// <summary>
        /// A single colour-table entry follows the header.
        /// </summary>
        public RGBQUAD bmiColors;
    }
    
    public class PGRFlyCaptureCamera : ICaptureCamera
    {
        #region DllImports

        /// <summary>
        /// Also written into biCompression, where 0 means uncompressed RGB.
        /// </summary>
        public const short DIB_RGB_COLORS = 0;

         /// <summary>
         /// The native call writes the new context through the pointer; the class then keeps it as
         /// an int handle.
         /// </summary>
         [DllImport("pgrflycapture.dll")]
         public static extern unsafe int flycaptureCreateContext(int* flycapcontext);

        [DllImport("pgrflycapture.dll")]
         public static extern int flycaptureStart(int flycapcontext, FlyCaptureVideoMode videoMode, FlyCaptureFrameRate frameRate);

        [DllImport("pgrflycapture.dll")]
        public static extern string flycaptureErrorToString(int error);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureInitialize(int flycapContext, int cameraIndex);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureGetCameraInformation(int flycapContext, ref FlyCaptureInfo arInfo);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureGrabImage2(int flycapContext, ref FlyCaptureImage image);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureSaveImage(int flycapContext, ref FlyCaptureImage image, string filename, FlyCaptureImageFileFormat fileFormat);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureStop(int flycapContext);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureDestroyContext(int flycapContext);

        [DllImport("pgrflycapture.dll")]
        public static extern int  flycaptureConvertImage(int flycapContext, ref FlyCaptureImage image, ref FlyCaptureImage imageConvert);

        [DllImport("pgrflycapture.dll")]
        public static extern int flycaptureSetCameraProperty(int flycapContext, FlyCaptureProperty cameraProperty, int lValueA, int lValueB, bool bAuto);

         /// <summary>
         /// Declared with a byte** out-parameter so the system can return the address of the pixel
         /// memory it allocates.
         /// </summary>
         [DllImport("gdi32.dll")]
         public static extern unsafe int CreateDIBSection(int* hDC, ref BITMAPINFO pBitmapInfo, int un, ref byte* lplpVoid,
                                      int handle, int dw);
        #endregion

        #region Static Helper Function

        /// <summary>
        /// Allocates a bottom-up 24-bit DIB of nRows by nCols and points the image's pData at its
        /// pixels.
        /// </summary>
        private static unsafe void InitBitmapStructure(int nRows, int nCols, ref FlyCaptureImage flycapRGBImage)
        {
            BITMAPINFO bitmapInfo = new BITMAPINFO();
            byte* pDummy = null;
            // Three bytes per pixel: 640 x 480 gives 921600. A row of 640 x 3 = 1920 bytes is
            // already a multiple of 4, so no row padding is needed.
            int imageSize = nRows * nCols * 3;

            // Set up bitmap structure to call CreateDIBSection()
            bitmapInfo.bmiHeader.biSize = 40;
            bitmapInfo.bmiHeader.biWidth = nCols;
            // A positive height makes a bottom-up bitmap, with the last row stored first.
            bitmapInfo.bmiHeader.biHeight = nRows;
            bitmapInfo.bmiHeader.biPlanes = 1;
            bitmapInfo.bmiHeader.biBitCount = 24;
            bitmapInfo.bmiHeader.biCompression = PGRFlyCaptureCamera.DIB_RGB_COLORS;
            bitmapInfo.bmiHeader.biSizeImage = imageSize;

            // No device context is passed, and the bitmap handle returned is discarded; only the
            // pixel pointer written into pDummy is kept.
            CreateDIBSection(null, ref bitmapInfo, 0, ref pDummy, 0, 0);
            flycapRGBImage.pData = pDummy;
        }

        /// <summary>
        /// Every error path calls this with the failing function name; it reports the function and
        /// its error code, and the caller then returns early.
        /// </summary>
        private static void reportError(int ret, string fname)
        {
            // The message is the function name followed by the integer code, with no text lookup.
            ErrorHandler.Report(fname + " failed with error " + ret);
        }
        #endregion

        #region Fields/Properties

        /// <summary>
        /// Filled by flycaptureGetCameraInformation and read only for the model printout.
        /// </summary>
        FlyCaptureInfo flycapInfo = new FlyCaptureInfo();
        /// <summary>
        /// The same struct is passed to every grab, so each call overwrites the previous frame's
        /// fields.
        /// </summary>
        FlyCaptureImage image = new FlyCaptureImage();
        FlyCaptureImage flycapRGBImage = new FlyCaptureImage();
        /// <summary>
        /// Stays 0 until flycaptureCreateContext succeeds; later methods pass it to native calls
        /// without checking it.
        /// </summary>
        int flycapContext;
        /// <summary>
        /// Holds the most recent native return code, shared by all methods.
        /// </summary>
        int ret;
        /// <summary>
        /// GrabImage returns IntPtr.Zero unless StartCapture has succeeded; StopCapture clears it
        /// again.
        /// </summary>
        bool doCapture = false;
        CaptureCameraDesc m_cameraDesc;
        int m_Width;
        int m_Height;
        /// <summary>
        /// Initialize always opens the first camera the library enumerates.
        /// </summary>
        public const int _CAMERA_INDEX = 0;
        public const int _MAX_CAMS = 3;
        public const int _IMAGES_TO_GRAB = 10;
        #endregion

        #region ICaptureCamera members

        /// <summary>
        /// Plain stored values; Initialize and StartCapture take the image size from the camera
        /// description, not from these.
        /// </summary>
        public int Width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public int Height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public void SetExposure(int value)
        {
            // The value is written to the auto-exposure property with auto mode off and a second
            // value of 0.
            flycaptureSetCameraProperty(flycapContext, FlyCaptureProperty.FLYCAPTURE_AUTO_EXPOSURE, value, 0, false);
        }

        public void SetBrightness(int value)
        {
            flycaptureSetCameraProperty(flycapContext, FlyCaptureProperty.FLYCAPTURE_BRIGHTNESS, value, 0, false);
        }

        public void SetGain(int value)
        {
            flycaptureSetCameraProperty(flycapContext, FlyCaptureProperty.FLYCAPTURE_GAIN, value, 0, false);
        }

        public void SetShutter(int value)
        {
            flycaptureSetCameraProperty(flycapContext, FlyCaptureProperty.FLYCAPTURE_SHUTTER, value, 0, false);
        }

        /// <summary>
        /// Order matters: each native step needs the context from the one before it, and a failure
        /// skips the DIB allocation, so flycapRGBImage keeps a null data pointer.
        /// </summary>
        public unsafe void Initialize(CaptureCameraDesc cameraDesc)
        {
            m_cameraDesc = cameraDesc;

            int tempFlycapContext;
            // The context goes into a local first and is copied into the field only on success.
            ret = PGRFlyCaptureCamera.flycaptureCreateContext(&tempFlycapContext);
            if (ret != 0)
            {
                reportError(ret, "flycaptureCreateContext");
                return;
            }

            flycapContext = tempFlycapContext;

            ret = flycaptureInitialize(flycapContext, _CAMERA_INDEX);
            if (ret != 0)
            {
                reportError(ret, "flycaptureInitialize");
                return;
            }

            ret = flycaptureGetCameraInformation(flycapContext, ref flycapInfo);
            if (ret != 0)
            {
                reportError(ret, "flycaptureGetCameraInformation");
                return;
            }

            // Prints model and serial number for both camera types; any other type prints nothing.
            if (flycapInfo.CameraType == FlyCaptureCameraType.FLYCAPTURE_BLACK_AND_WHITE)
            {
                Console.Write("Model: B&W " + flycapInfo.pszModelString + "\nSerial #: " + flycapInfo.SerialNumber + "\n");
            }
            else if (flycapInfo.CameraType == FlyCaptureCameraType.FLYCAPTURE_COLOR)
            {
                Console.Write("Model: Colour " + flycapInfo.pszModelString + "\nSerial #: " + flycapInfo.SerialNumber + "\n");
            }

            // The helper takes rows then columns.
            InitBitmapStructure(cameraDesc.height, cameraDesc.width, ref flycapRGBImage);
            // Tagged BGR because a 24-bit DIB stores each pixel as blue, green, red.
            flycapRGBImage.pixelFormat = FlyCapturePixelFormat.FLYCAPTURE_BGR;
        }

        public void StartCapture()
        {
            // This default is kept for every colour mode other than Y8 and for any width other
            // than 640, 800 or 1024: an RGB camera 800 wide still starts as 640x480 Y8, while a Y8
            // camera 800 wide starts as 800x600 Y8.
            FlyCaptureVideoMode camVideoMode = FlyCaptureVideoMode.FLYCAPTURE_VIDEOMODE_640x480Y8;
            if (m_cameraDesc.colorMode == ColorMode.Y8)
            {
                if (m_cameraDesc.width == 640)
                {
                    camVideoMode = FlyCaptureVideoMode.FLYCAPTURE_VIDEOMODE_640x480Y8;
                }
                else if (m_cameraDesc.width == 800)
                {
                    camVideoMode = FlyCaptureVideoMode.FLYCAPTURE_VIDEOMODE_800x600Y8;
                }
                else if (m_cameraDesc.width == 1024)
                {
                    camVideoMode = FlyCaptureVideoMode.FLYCAPTURE_VIDEOMODE_1024x768Y8;
                }
            }
            // The frame rate is fixed at 30; doCapture is set only when the start succeeds.
            ret = flycaptureStart(flycapContext, camVideoMode, FlyCaptureFrameRate.FLYCAPTURE_FRAMERATE_30);
            if (ret != 0)
            {
                reportError(ret, "flycaptureStart");
                return;
            }

            doCapture = true;
        }

        /// <summary>
        /// Sets any property with auto mode off; the four interface setters are fixed cases of the
        /// same call.
        /// </summary>
        public void SetProperty(FlyCaptureProperty prop, int value)
        {
            flycaptureSetCameraProperty(flycapContext, prop, value, 0, false);
        }

        public unsafe IntPtr GrabImage()
        {
            if (doCapture)
            {
                // Each grab refills the shared image struct, and the pointer returned is that
                // frame's own data, not the DIB buffer.
                ret = flycaptureGrabImage2(flycapContext, ref image);
                if (ret != 0)
                {
                    reportError(ret, "flycaptureGrabImage2");
                    return IntPtr.Zero;
                }

               return (IntPtr)image.pData;
            }
            return IntPtr.Zero;
        }

        public void StopCapture()
        {
            // The flag is cleared first, so GrabImage returns IntPtr.Zero from now on whatever
            // flycaptureStop returns.
            doCapture = false;
            ret = flycaptureStop(flycapContext);
        }

        public void CloseCamera()
        {
            // Only destroys the context; stopping capture is left to StopCapture.
            ret = flycaptureDestroyContext(flycapContext);
            if (ret != 0)
            {
                reportError(ret, "flycaptureDestroyContext");
                return;
            }
        }

        #endregion

    }
#endregion
}
