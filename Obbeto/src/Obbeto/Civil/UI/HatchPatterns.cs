using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Obbeto.Civil.UI
{
    /// <summary>Образцы штриховок из файла .pat для списка в палитре.</summary>
    public static class HatchPatterns
    {
        /// <summary>Сторона образца, px.</summary>
        const double Size = 24;

        /// <summary>
        /// One preview per name, in the order given. A name the file defines gets its description
        /// and the geometry of its line families; without the file (or the name in it) only the
        /// name is shown.
        /// </summary>
        public static List<PatternPreview> Load(string? patFile, IEnumerable<string> names)
        {
            var defs = new Dictionary<string, (string? Description, List<double[]> Families)>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(patFile) && File.Exists(patFile))
            {
                List<double[]>? families = null;
                foreach (var raw in File.ReadAllLines(patFile))
                {
                    // A header is "*NAME, description", each line below it one family
                    // "angle, x, y, dx, dy[, dashes...]"; ';' starts a comment.
                    string line = raw.Split(';')[0].Trim();
                    if (line.Length == 0) continue;
                    if (line[0] == '*')
                    {
                        int comma = line.IndexOf(',');
                        string name = (comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1)).Trim();
                        families = new List<double[]>();
                        if (!defs.ContainsKey(name))
                            defs[name] = (comma < 0 ? null : line.Substring(comma + 1).Trim(), families);
                        continue;
                    }
                    var values = line.Split(',').Select(v => double.TryParse(v.Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
                    if (families != null && values.Length >= 5 && !values.Any(double.IsNaN)) families.Add(values);
                }
            }
            return names.Select(n => defs.TryGetValue(n, out var def)
                ? new PatternPreview { Name = n, Description = def.Description, Geometry = Preview(def.Families) }
                : new PatternPreview { Name = n }).ToList();
        }

        /// <summary>
        /// Draws the families over a square window six times the widest line spacing, scaled to
        /// the preview size with Y up.
        /// </summary>
        static Geometry? Preview(List<double[]> families)
        {
            double window = 6 * families.Select(f => Math.Abs(f[4])).DefaultIfEmpty(0).Max();
            if (window <= 0) return null;
            double k = Size / window;
            var geometry = new StreamGeometry();
            int segments = 0;
            using (var ctx = geometry.Open())
            {
                foreach (var f in families)
                {
                    double a = f[0] * Math.PI / 180, ux = Math.Cos(a), uy = Math.Sin(a);
                    double x0 = f[1], y0 = f[2], dx = f[3], dy = f[4];
                    if (Math.Abs(dy) < 1e-9) continue;
                    double[] dashes = f.Skip(5).ToArray();
                    double period = dashes.Sum(Math.Abs);
                    // Corners of the window projected on the line direction (t) and its normal (n).
                    var corners = new[] { (0.0, 0.0), (window, 0.0), (0.0, window), (window, window) };
                    double nMin = corners.Min(c => -c.Item1 * uy + c.Item2 * ux), nMax = corners.Max(c => -c.Item1 * uy + c.Item2 * ux);
                    double tMin = corners.Min(c => c.Item1 * ux + c.Item2 * uy), tMax = corners.Max(c => c.Item1 * ux + c.Item2 * uy);
                    double n0 = -x0 * uy + y0 * ux;
                    int kFrom = (int)Math.Ceiling(Math.Min((nMin - n0) / dy, (nMax - n0) / dy));
                    int kTo = (int)Math.Floor(Math.Max((nMin - n0) / dy, (nMax - n0) / dy));
                    for (int i = kFrom; i <= kTo && segments < 3000; i++)
                    {
                        // Line i starts at the origin shifted i times by (dx along, dy across).
                        double px = x0 + i * (dx * ux - dy * uy), py = y0 + i * (dx * uy + dy * ux);
                        double p = px * ux + py * uy, lo = tMin - p, hi = tMax - p;
                        if (period < 1e-9) { segments += Add(ctx, px, py, ux, uy, lo, hi, window, k); continue; }
                        for (double t = Math.Floor(lo / period) * period; t < hi && segments < 3000;)
                            foreach (double dash in dashes)
                            {
                                // A positive dash draws, a negative one skips, a zero one is a dot.
                                double len = dash == 0 ? window / 60 : Math.Abs(dash);
                                if (dash >= 0) segments += Add(ctx, px, py, ux, uy, t, t + len, window, k);
                                t += Math.Abs(dash);
                            }
                    }
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>Adds the part of the segment from t1 to t2 that lies in the window.</summary>
        static int Add(StreamGeometryContext ctx, double px, double py, double ux, double uy,
            double t1, double t2, double window, double k)
        {
            // Liang–Barsky clipping against 0..window on both axes.
            foreach (var (d, q) in new[] { (ux, px), (-ux, window - px), (uy, py), (-uy, window - py) })
            {
                if (Math.Abs(d) < 1e-12) { if (q < 0) return 0; continue; }
                double r = -q / d;
                if (d > 0) t1 = Math.Max(t1, r); else t2 = Math.Min(t2, r);
            }
            if (t2 - t1 < 1e-9) return 0;
            ctx.BeginFigure(new Point((px + t1 * ux) * k, Size - (py + t1 * uy) * k), false, false);
            ctx.LineTo(new Point((px + t2 * ux) * k, Size - (py + t2 * uy) * k), true, false);
            return 1;
        }
    }
}
