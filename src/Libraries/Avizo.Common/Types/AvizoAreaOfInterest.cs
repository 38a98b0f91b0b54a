using System.Collections.Generic;
using Fei.Types;

namespace Maps.Avizo.Common.Types
{
    /// <summary>
    /// An area of interest measured by Amira-Avizo: its label and its outline in layer coordinates.
    /// </summary>
    public class AvizoAreaOfInterest
    {
        public AvizoAreaOfInterest(string label, IList<Point> outline)
        {
            Label = label;
            Outline = outline;
        }

        public string Label { get; }

        public IList<Point> Outline { get; }

        /// <summary>
        /// Gets the area enclosed by the outline, in square units.
        /// </summary>
        public double GetArea(LinearUnit unit)
        {
            // Shoelace formula. The last point wraps to the first, and Abs makes the result
            // independent of winding. E.g. a 2 by 3 rectangle gives 6. Fewer than three points
            // give 0.
            var doubleArea = 0.0;
            for (var i = 0; i < Outline.Count; i++)
            {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                doubleArea += a.X.GetValue(unit) * b.Y.GetValue(unit) - b.X.GetValue(unit) * a.Y.GetValue(unit);
            }

            return System.Math.Abs(doubleArea) / 2;
        }
    }
}
