// Stands in for Emgu CV (the old C API): the enumerations the tracker passes to CvInvoke.
using System;

namespace Emgu.CV.CvEnum
{
    /// <summary>Bits per channel of an image.</summary>
    public enum IPL_DEPTH
    {
        /// <summary>Unsigned 8-bit channels.</summary>
        IPL_DEPTH_8U = 8,
    }

    /// <summary>Threshold operation.</summary>
    public enum THRESH
    {
        /// <summary>dst = src &gt; threshold ? maxValue : 0.</summary>
        CV_THRESH_BINARY = 0,
    }

    /// <summary>Which contours cvFindContours returns.</summary>
    public enum RETR_TYPE
    {
        /// <summary>Only the outermost contours.</summary>
        CV_RETR_EXTERNAL = 0,
    }

    /// <summary>How contour points are stored.</summary>
    public enum CHAIN_APPROX_METHOD
    {
        /// <summary>Only the end points of horizontal, vertical and diagonal runs.</summary>
        CV_CHAIN_APPROX_SIMPLE = 2,
    }

    /// <summary>Which limits of a termination criteria apply.</summary>
    [Flags]
    public enum TERMCRIT
    {
        /// <summary>Stop after max_iter iterations.</summary>
        CV_TERMCRIT_ITER = 1,
        /// <summary>Stop when the change falls below epsilon.</summary>
        CV_TERMCRIT_EPS = 2,
    }
}
