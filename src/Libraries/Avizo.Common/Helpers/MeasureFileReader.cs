using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Maps.Avizo.Common.Types;
using Fei.Types;

namespace Maps.Avizo.Common.Helpers
{
    /// <summary>
    /// Reads the areas of interest of an Amira-Avizo measure file: a header line, then one line per area with its
    /// label and its bounding box in pixels (columns Label, BoundingBoxXMin, BoundingBoxYMin, BoundingBoxXMax, BoundingBoxYMax).
    /// </summary>
    public static class MeasureFileReader
    {
        private static readonly string[] boxColumns = { "BoundingBoxXMin", "BoundingBoxYMin", "BoundingBoxXMax", "BoundingBoxYMax" };

        /// <summary>
        /// Loads the areas of interest, placed in the coordinates of a layer whose centre is its origin.
        /// </summary>
        /// <param name="filePath">The measure file.</param>
        /// <param name="separator">The field separator.</param>
        /// <param name="width">The width of the layer.</param>
        /// <param name="height">The height of the layer.</param>
        /// <param name="offsetX">The horizontal offset of the measured image in the layer (its tile).</param>
        /// <param name="offsetY">The vertical offset of the measured image in the layer (its tile).</param>
        /// <param name="pixelSize">The size of a pixel, in <paramref name="unit"/>.</param>
        /// <param name="unit">The unit of the pixel size.</param>
        public static IList<AvizoAreaOfInterest> LoadAOIsFrom(string filePath, char separator, Length width, Length height, Length offsetX, Length offsetY, double pixelSize, LinearUnit unit)
        {
            // Blank lines are dropped before the header is taken, so a leading blank line never
            // becomes the header. An empty file yields an empty list.
            var lines = File.ReadAllLines(filePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            var result = new List<AvizoAreaOfInterest>();
            if (lines.Count == 0)
            {
                return result;
            }

            var header = lines[0].Split(separator).Select(h => h.Trim()).ToList();
            // The label column is optional. When it is missing, each area is labelled with its
            // 1-based position.
            var labelIndex = header.FindIndex(h => h.Equals("Label", StringComparison.OrdinalIgnoreCase));
            var boxIndexes = boxColumns.Select(c => header.FindIndex(h => h.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
            // All four bounding box columns are required, in any order and case.
            if (boxIndexes.Any(i => i < 0))
            {
                throw new FormatException($"Measure file '{filePath}' has no bounding box columns.");
            }

            Length ToLength(double pixels) => new Length(pixels * pixelSize, unit);
            // The layer's centre is its origin, so the measured image's top-left corner sits half
            // a layer back from its offset. E.g. width 100, offsetX 10 gives originX -40.
            var originX = offsetX - width / 2;
            var originY = offsetY - height / 2;

            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split(separator);
                // A non-numeric value throws FormatException, and a line with too few fields
                // throws IndexOutOfRangeException.
                var box = boxIndexes.Select(i => double.Parse(fields[i], CultureInfo.InvariantCulture)).ToArray();
                var left = originX + ToLength(box[0]);
                var top = originY + ToLength(box[1]);
                // Max bounds are inclusive pixel indices, so one pixel is added. E.g. XMin 0 and
                // XMax 9 span 10 pixels, which is 20 units with a pixel size of 2.
                var right = originX + ToLength(box[2] + 1);
                var bottom = originY + ToLength(box[3] + 1);
                var label = labelIndex >= 0 ? fields[labelIndex].Trim() : (result.Count + 1).ToString(CultureInfo.InvariantCulture);
                // The corners are listed top-left, top-right, bottom-right, bottom-left.
                result.Add(new AvizoAreaOfInterest(label, new List<Point>
                {
                    new Point(left, top), new Point(right, top), new Point(right, bottom), new Point(left, bottom)
                }));
            }

            return result;
        }
    }
}
