using System;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Tgex
{
    /// <summary>
    /// Parsing and geometry helpers used by the tracking library.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Parses "x,y,z" with invariant-culture floats, e.g. "0.1,-2,3.5"; bad text throws.
        /// </summary>
        public static Vector3 ParseVector3(this string text)
        {
            string[] values = text.Split(',');
            NumberFormatInfo ni = CultureInfo.InvariantCulture.NumberFormat;
            return new Vector3(float.Parse(values[0], ni), float.Parse(values[1], ni), float.Parse(values[2], ni));
        }

        /// <summary>
        /// Returns the vector parsed from "x,y,z", or the receiver unchanged when the text does not
        /// parse.
        /// </summary>
        public static Vector3 TryParse(this Vector3 vector, string text)
        {
            try
            {
                return text.ParseVector3();
            }
            catch (Exception)
            {
                return vector;
            }
        }

        /// <summary>
        /// Distance from point to the line through lineStart and lineEnd; t is the position of the
        /// point's projection along the segment, 0 at lineStart and 1 at lineEnd.
        /// </summary>
        public static float DistanceToLine(Vector2 point, Vector2 lineStart, Vector2 lineEnd, out float t)
        {
            Vector2 line = lineEnd - lineStart;
            t = Vector2.Dot(point - lineStart, line) / line.LengthSquared();
            return Vector2.Distance(point, lineStart + t * line);
        }
    }
}
