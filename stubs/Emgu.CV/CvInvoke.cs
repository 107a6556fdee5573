// Stands in for Emgu CV (the old C API): matrices, images, thresholding and memory storage.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>Managed versions of the C API functions the tracker calls.</summary>
    public static partial class CvInvoke
    {
        /// <summary>Sets the diagonal to value.v0 and every other element to 0.</summary>
        public static void cvSetIdentity(Matrix<float> mat, MCvScalar value)
        {
            for (int i = 0; i < mat.Data.GetLength(0); i++)
                for (int j = 0; j < mat.Data.GetLength(1); j++)
                    mat.Data[i, j] = i == j ? (float)value.v0 : 0f;
        }

        /// <summary>
        /// Allocates an MIplImage header in unmanaged memory, with no data and widthStep = width *
        /// channels * bytes per channel.
        /// </summary>
        public static unsafe IntPtr cvCreateImageHeader(MCvSize size, IPL_DEPTH depth, int channels)
        {
            MIplImage* img = (MIplImage*)NativeMemory.AllocZeroed((nuint)sizeof(MIplImage));
            img->nSize = sizeof(MIplImage);
            img->nChannels = channels;
            img->depth = (int)depth;
            img->width = size.width;
            img->height = size.height;
            img->widthStep = size.width * channels * ((int)depth / 8);
            img->imageSize = img->widthStep * size.height;
            return (IntPtr)img;
        }

        /// <summary>Allocates a header and a zeroed buffer of widthStep * height bytes.</summary>
        public static unsafe IntPtr cvCreateImage(MCvSize size, IPL_DEPTH depth, int channels)
        {
            MIplImage* img = (MIplImage*)cvCreateImageHeader(size, depth, channels);
            img->imageDataOrigin = (IntPtr)NativeMemory.AllocZeroed((nuint)img->imageSize);
            img->imageData = img->imageDataOrigin;
            return (IntPtr)img;
        }

        /// <summary>Frees only the header, then sets image to zero. A zero pointer is ignored.</summary>
        public static unsafe void cvReleaseImageHeader(ref IntPtr image)
        {
            NativeMemory.Free((void*)image);
            image = IntPtr.Zero;
        }

        /// <summary>
        /// Frees the header and the buffer the image allocated (imageDataOrigin, not a replaced
        /// imageData), then sets image to zero. A zero pointer is ignored.
        /// </summary>
        public static unsafe void cvReleaseImage(ref IntPtr image)
        {
            if (image == IntPtr.Zero)
                return;
            NativeMemory.Free((void*)((MIplImage*)image)->imageDataOrigin);
            cvReleaseImageHeader(ref image);
        }

        /// <summary>
        /// Threshold of 8-bit images, always binary: dst = src &gt; threshold ? maxValue : 0,
        /// through each header's imageData and widthStep.
        /// </summary>
        public static unsafe void cvThreshold(IntPtr src, IntPtr dst, double threshold, double maxValue, THRESH thresholdType)
        {
            MIplImage* s = (MIplImage*)src;
            MIplImage* d = (MIplImage*)dst;
            byte on = (byte)Math.Clamp(Math.Round(maxValue), 0, 255);
            byte* lut = stackalloc byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = v > threshold ? on : (byte)0;
            int rowBytes = s->width * s->nChannels;
            for (int y = 0; y < s->height; y++)
            {
                byte* sp = (byte*)s->imageData + (long)y * s->widthStep;
                byte* dp = (byte*)d->imageData + (long)y * d->widthStep;
                for (int x = 0; x < rowBytes; x++)
                    dp[x] = lut[sp[x]];
            }
        }

        /// <summary>Creates a storage that owns the contours made in it until it is released.</summary>
        public static IntPtr cvCreateMemStorage(int blockSize)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new MemStorage(blockSize)));
        }

        /// <summary>Frees everything made in the storage; the storage stays usable.</summary>
        public static void cvClearMemStorage(IntPtr storage)
        {
            ((MemStorage)GCHandle.FromIntPtr(storage).Target).Free();
        }

        /// <summary>Frees the storage and everything in it, then sets storage to zero.</summary>
        public static void cvReleaseMemStorage(ref IntPtr storage)
        {
            if (storage == IntPtr.Zero)
                return;
            GCHandle handle = GCHandle.FromIntPtr(storage);
            ((MemStorage)handle.Target).Free();
            handle.Free();
            storage = IntPtr.Zero;
        }

        /// <summary>Hands out zeroed unmanaged memory from blocks that are freed together.</summary>
        private sealed class MemStorage
        {
            private readonly int m_blockSize;
            private readonly List<IntPtr> m_blocks = new List<IntPtr>();
            private IntPtr m_top;
            private int m_free;

            public MemStorage(int blockSize)
            {
                m_blockSize = blockSize;
            }

            public unsafe IntPtr Alloc(int size)
            {
                size = (size + 7) & ~7;
                if (size > m_free)
                {
                    m_free = Math.Max(m_blockSize, size);
                    m_top = (IntPtr)NativeMemory.AllocZeroed((nuint)m_free);
                    m_blocks.Add(m_top);
                }
                IntPtr p = m_top;
                m_top += size;
                m_free -= size;
                return p;
            }

            public unsafe void Free()
            {
                foreach (IntPtr block in m_blocks)
                    NativeMemory.Free((void*)block);
                m_blocks.Clear();
                m_free = 0;
            }
        }
    }
}
