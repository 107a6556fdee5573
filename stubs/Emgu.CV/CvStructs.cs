// Stands in for Emgu CV (the old C API): the plain structures shared with CvInvoke.
using System;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    /// <summary>A point with float coordinates.</summary>
    public struct MCvPoint2D32f
    {
        public float x;
        public float y;
    }

    /// <summary>A 3D point with float coordinates.</summary>
    public struct MCvPoint3D32f
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>A point with integer coordinates.</summary>
    public struct MCvPoint
    {
        public int x;
        public int y;

        public MCvPoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>An image or matrix size.</summary>
    public struct MCvSize
    {
        public int width;
        public int height;

        public MCvSize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>An upright rectangle; width and height count pixels.</summary>
    public struct MCvRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }

    /// <summary>A rotated box; only its centre is computed.</summary>
    public struct MCvBox2D
    {
        public MCvPoint2D32f center;
    }

    /// <summary>
    /// Image header in unmanaged memory. imageData may be replaced by the caller;
    /// imageDataOrigin keeps the buffer the image allocated, which cvReleaseImage frees.
    /// </summary>
    public struct MIplImage
    {
        public int nSize;
        public int nChannels;
        public int depth;
        public int width;
        public int height;
        public int widthStep;
        public int imageSize;
        public IntPtr imageData;
        public IntPtr imageDataOrigin;
    }

    /// <summary>
    /// Contour header in a memory storage: total MCvPoint elements at data, linked to the next
    /// contour through h_next.
    /// </summary>
    public struct MCvSeq
    {
        public int flags;
        public int header_size;
        public IntPtr h_prev;
        public IntPtr h_next;
        public IntPtr v_prev;
        public IntPtr v_next;
        public int total;
        public int elem_size;
        public IntPtr data;
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>Up to four values, as used for fill values.</summary>
    public struct MCvScalar
    {
        public double v0;
        public double v1;
        public double v2;
        public double v3;

        public MCvScalar(double v0)
        {
            this.v0 = v0;
            v1 = v2 = v3 = 0;
        }
    }

    /// <summary>When an iterative algorithm stops.</summary>
    public struct MCvTermCriteria
    {
        public TERMCRIT type;
        public int max_iter;
        public double epsilon;
    }
}
