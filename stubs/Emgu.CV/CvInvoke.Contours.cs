// Stands in for Emgu CV (the old C API): contour finding, ellipse fitting and bounding boxes.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public static partial class CvInvoke
    {
        // Sequence flags in the layout the tracker tests: element type (a point) in bits 0-8,
        // kind in bits 9-11 (1 = curve), then the closed flag.
        private const int ContourFlags = 0x42990000 | (1 << 12) | (1 << 9) | 12;

        [ThreadStatic]
        private static int[] m_labels;

        /// <summary>
        /// Finds the outer border of each outermost 8-connected blob of non-zero pixels in an
        /// 8-bit, 1-channel image (Suzuki and Abe's border following), keeps the end points of
        /// its straight runs, and writes it to storage as a closed-curve MCvSeq of MCvPoint plus
        /// offset. Contours are linked through h_next from firstContour (zero if none). Always
        /// CV_RETR_EXTERNAL and CV_CHAIN_APPROX_SIMPLE; the image is left unchanged.
        /// </summary>
        /// <returns>The number of contours.</returns>
        public static unsafe int cvFindContours(IntPtr image, IntPtr storage, ref IntPtr firstContour, int headerSize,
            RETR_TYPE mode, CHAIN_APPROX_METHOD method, MCvPoint offset)
        {
            MIplImage* img = (MIplImage*)image;
            MemStorage mem = (MemStorage)GCHandle.FromIntPtr(storage).Target;
            int w = img->width, h = img->height, stride = w + 2;
            if (m_labels == null || m_labels.Length < stride * (h + 2))
                m_labels = new int[stride * (h + 2)];
            // Per border number: its parent border and whether it is a hole; 1 is the frame.
            List<int> parents = new List<int> { 0, 0 };
            List<bool> holes = new List<bool> { true, true };
            List<int> points = new List<int>();
            int header = Math.Max(headerSize, sizeof(MCvSeq));
            int count = 0, nbd = 1;
            MCvSeq* last = null;
            firstContour = IntPtr.Zero;

            fixed (int* f = m_labels)
            {
                int* off = stackalloc int[8] { 1, 1 - stride, -stride, -1 - stride, -1, stride - 1, stride, stride + 1 };
                // 1 for a set pixel, inside a frame of zeros.
                new Span<int>(f, stride).Clear();
                new Span<int>(f + (h + 1) * stride, stride).Clear();
                for (int y = 0; y < h; y++)
                {
                    byte* s = (byte*)img->imageData + (long)y * img->widthStep;
                    int* d = f + (y + 1) * stride;
                    d[0] = d[w + 1] = 0;
                    for (int x = 0; x < w; x++)
                        d[x + 1] = s[x] != 0 ? 1 : 0;
                }

                for (int y = 1; y <= h; y++)
                {
                    int* row = f + y * stride;
                    int lnbd = 1;
                    for (int x = 1; x <= w; x++)
                    {
                        int v = row[x];
                        if (v == 0)
                            continue;
                        bool outer = v == 1 && row[x - 1] == 0;
                        if (outer || (v > 0 && row[x + 1] == 0))
                        {
                            if (!outer && v > 1)
                                lnbd = v;
                            nbd++;
                            int parent = outer == holes[lnbd] ? lnbd : parents[lnbd];
                            parents.Add(parent);
                            holes.Add(!outer);
                            bool keep = outer && parent == 1;
                            points.Clear();
                            TraceBorder(f, off, y * stride + x, outer ? 4 : 0, nbd, keep ? points : null);
                            if (keep)
                            {
                                MCvSeq* seq = (MCvSeq*)mem.Alloc(header + points.Count * sizeof(MCvPoint));
                                MCvPoint* pts = (MCvPoint*)((byte*)seq + header);
                                for (int i = 0; i < points.Count; i++)
                                    pts[i] = new MCvPoint(points[i] % stride - 1 + offset.x, points[i] / stride - 1 + offset.y);
                                seq->flags = ContourFlags;
                                seq->header_size = header;
                                seq->h_prev = (IntPtr)last;
                                seq->total = points.Count;
                                seq->elem_size = sizeof(MCvPoint);
                                seq->data = (IntPtr)pts;
                                if (last == null)
                                    firstContour = (IntPtr)seq;
                                else
                                    last->h_next = (IntPtr)seq;
                                last = seq;
                                count++;
                            }
                        }
                        if (row[x] != 1)
                            lnbd = Math.Abs(row[x]);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Follows the border through p0 whose first zero neighbour lies in direction dir
        /// (0 = east, counting counter-clockwise), marking it with nbd as Suzuki and Abe do. If
        /// points is given, adds the pixels where the direction changes.
        /// </summary>
        private static unsafe void TraceBorder(int* f, int* off, int p0, int dir, int nbd, List<int> points)
        {
            int k = 0;
            while (k < 8 && f[p0 + off[(dir - k) & 7]] == 0)
                k++;
            if (k == 8)
            {
                f[p0] = -nbd;
                points?.Add(p0);
                return;
            }
            int back = (dir - k) & 7;
            int p1 = p0 + off[back], p3 = p0, firstOut = -1, lastOut = -1;
            while (true)
            {
                // Next border pixel: counter-clockwise from the one we came from.
                int d = back;
                bool eastZero = false;
                for (int s = 0; s < 8; s++)
                {
                    d = (d + 1) & 7;
                    if (f[p3 + off[d]] != 0)
                        break;
                    eastZero |= d == 0;
                }
                if (eastZero)
                    f[p3] = -nbd;
                else if (f[p3] == 1)
                    f[p3] = nbd;
                if (points != null && d != lastOut)
                    points.Add(p3);
                if (firstOut < 0)
                    firstOut = d;
                lastOut = d;
                if (p3 + off[d] == p0 && p3 == p1)
                    break;
                back = (d + 4) & 7;
                p3 += off[d];
            }
            // The start point is no corner if the border enters it in the direction it leaves.
            if (points != null && lastOut == firstOut && points.Count > 1)
                points.RemoveAt(0);
        }

        /// <summary>
        /// Least-squares fit of a conic a u² + b uv + c v² + d u + e v = 1 to the contour's
        /// points (centred on their mean and scaled to unit spread); returns its centre.
        /// </summary>
        public static unsafe MCvBox2D cvFitEllipse2(IntPtr points)
        {
            MCvSeq* seq = (MCvSeq*)points;
            MCvPoint* p = (MCvPoint*)seq->data;
            int n = seq->total;
            double mx = 0, my = 0, spread = 0;
            for (int i = 0; i < n; i++)
            {
                mx += p[i].x / (double)n;
                my += p[i].y / (double)n;
            }
            for (int i = 0; i < n; i++)
                spread += ((p[i].x - mx) * (p[i].x - mx) + (p[i].y - my) * (p[i].y - my)) / n;
            spread = Math.Sqrt(spread);

            double[,] normal = new double[5, 5], rhs = new double[5, 1];
            double[] r = new double[5];
            for (int i = 0; i < n; i++)
            {
                double u = (p[i].x - mx) / spread, v = (p[i].y - my) / spread;
                r[0] = u * u;
                r[1] = u * v;
                r[2] = v * v;
                r[3] = u;
                r[4] = v;
                for (int j = 0; j < 5; j++)
                {
                    rhs[j, 0] += r[j];
                    for (int l = 0; l < 5; l++)
                        normal[j, l] += r[j] * r[l];
                }
            }
            double[,] c = MatOps.Solve(normal, rhs);
            double a = c[0, 0], b = c[1, 0], cc = c[2, 0], d = c[3, 0], e = c[4, 0];
            // The centre is where the conic's gradient vanishes.
            double det = 4 * a * cc - b * b;
            MCvBox2D box;
            box.center.x = (float)(mx + spread * (b * e - 2 * cc * d) / det);
            box.center.y = (float)(my + spread * (b * d - 2 * a * e) / det);
            return box;
        }

        /// <summary>
        /// The upright rectangle covering the contour's pixels (width = max x - min x + 1).
        /// Nothing is cached in the header, so update has no effect.
        /// </summary>
        public static unsafe MCvRect cvBoundingRect(IntPtr points, bool update)
        {
            MCvSeq* seq = (MCvSeq*)points;
            MCvPoint* p = (MCvPoint*)seq->data;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            for (int i = 0; i < seq->total; i++)
            {
                x0 = Math.Min(x0, p[i].x);
                y0 = Math.Min(y0, p[i].y);
                x1 = Math.Max(x1, p[i].x);
                y1 = Math.Max(y1, p[i].y);
            }
            MCvRect rect;
            rect.x = x0;
            rect.y = y0;
            rect.width = x1 - x0 + 1;
            rect.height = y1 - y0 + 1;
            return rect;
        }
    }
}
