// Part of the Amira-Avizo2D stand-in: runs an .a2d recipe script as MAPS writes it. The "recipe" it applies is a
// threshold at the mean grey level of its inputs; the measure lists the bounding boxes of the bright areas found.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Avizo2DStandIn
{
    public class RecipeScript
    {
        private static readonly Regex setLine = new Regex(@"^set (\w+) (.*)$");
        private static readonly Regex replyLine = new Regex(@"^app send ""OK \[info script\]"" (\S+) (\d+)$");
        private static readonly Regex invalidCharacters = new Regex("[^a-zA-Z0-9\\._+@-]+");
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();

        public RecipeScript(string path)
        {
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var set = setLine.Match(line);
                var reply = replyLine.Match(line);
                if (set.Success)
                {
                    variables[set.Groups[1].Value] = set.Groups[2].Value;
                }
                else if (reply.Success)
                {
                    ReplyHost = reply.Groups[1].Value;
                    ReplyPort = int.Parse(reply.Groups[2].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        public string ReplyHost { get; }

        public int ReplyPort { get; }

        /// <summary>Writes the result image and, when a measure group is named, the measures; an unreadable input writes nothing.</summary>
        public void Run()
        {
            var inputs = Value("inputImages").Trim('[', ']').Split(new[] { "\",\"" }, StringSplitOptions.None)
                                             .Select(p => Avizo2DServer.Unescape(p.Trim('"'))).ToList();
            var outputDirectory = Value("outputDirectory");
            if (!File.Exists(Value("recipe")))
            {
                Console.Error.WriteLine($"Amira-Avizo2D stand-in: recipe '{Value("recipe")}' not found.");
                return;
            }

            List<TiffImage> images;
            try
            {
                images = inputs.Select(TiffImage.Read).ToList();
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Amira-Avizo2D stand-in: {e.Message}");
                return;
            }

            var first = images[0];
            var grey = Enumerable.Range(0, first.Pixels.Length).Select(i => images.Average(im => (double)im.Pixels[i])).ToArray();
            var threshold = grey.Average();
            var mask = grey.Select(g => g > threshold).ToArray();

            Directory.CreateDirectory(outputDirectory);
            var resultName = Path.Combine(outputDirectory, invalidCharacters.Replace(Path.GetFileName(inputs[0]), "-") + ".img1");
            new TiffImage(first.Width, first.Height, mask.Select(m => m ? (ushort)255 : (ushort)0).ToArray()).Write8Bit(resultName + ".tif");

            var measureGroup = Value("measureGroup");
            if (string.IsNullOrEmpty(measureGroup))
            {
                return;
            }

            var rows = Measure(mask, first.Width, first.Height, double.Parse(Value("pixelSize"), CultureInfo.InvariantCulture));
            const string header = "Label;Area;BoundingBoxXMin;BoundingBoxYMin;BoundingBoxXMax;BoundingBoxYMax";
            File.WriteAllLines(resultName + ".csv", new[] { header }.Concat(rows));
            var combined = Value("combinedMeasureFile");
            if (!string.IsNullOrEmpty(combined))
            {
                var hasHeader = File.Exists(combined) && new FileInfo(combined).Length > 0;
                File.AppendAllLines(combined, (hasHeader ? new string[0] : new[] { header }).Concat(rows));
            }
        }

        /// <summary>The bright areas (4-connected) of the mask: label, area in square units, bounding box in pixels.</summary>
        private static IEnumerable<string> Measure(bool[] mask, int width, int height, double pixelSize)
        {
            var label = new int[mask.Length];
            var rows = new List<string>();
            for (var start = 0; start < mask.Length; start++)
            {
                if (!mask[start] || label[start] != 0)
                {
                    continue;
                }

                var id = rows.Count + 1;
                int minX = width, minY = height, maxX = 0, maxY = 0, count = 0;
                var stack = new Stack<int>();
                stack.Push(start);
                label[start] = id;
                while (stack.Count > 0)
                {
                    var p = stack.Pop();
                    int x = p % width, y = p / width;
                    count++;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                    foreach (var n in new[] { x > 0 ? p - 1 : -1, x < width - 1 ? p + 1 : -1, y > 0 ? p - width : -1, y < height - 1 ? p + width : -1 })
                    {
                        if (n >= 0 && mask[n] && label[n] == 0)
                        {
                            label[n] = id;
                            stack.Push(n);
                        }
                    }
                }

                var area = (count * pixelSize * pixelSize).ToString(CultureInfo.InvariantCulture);
                rows.Add(string.Join(";", id, area, minX, minY, maxX, maxY));
            }

            return rows;
        }

        private string Value(string name)
        {
            if (!variables.TryGetValue(name, out var value))
            {
                return null;
            }

            if (value.StartsWith("{") && value.EndsWith("}"))
            {
                return value.Substring(1, value.Length - 2);
            }

            return value.StartsWith("\"") && value.EndsWith("\"") ? Avizo2DServer.Unescape(value.Substring(1, value.Length - 2)) : value;
        }
    }
}
