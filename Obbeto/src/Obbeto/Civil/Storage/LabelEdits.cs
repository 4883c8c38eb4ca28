using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Obbeto.Civil.Storage
{
    /// <summary>
    /// The add/delete overrides for single grid labels.
    ///
    /// Stored apart from GridState on purpose. Every grid rebuild clears and
    /// rewrites that record, so any edit persisted there would be wiped by the
    /// next Add/Remove/Rebuild. The edits are kept in their own record, are
    /// consulted when the labels are placed, and survive a rebuild.
    /// </summary>
    public sealed class LabelEdits
    {
        // Grid label points are exact (they come from the intersections the
        // grid is built on), so matching only needs to absorb floating-point
        // rounding.
        public const double Tolerance = 0.01;

        /// <summary>Points that had no generated label.</summary>
        public List<Point2d> Added { get; } = new List<Point2d>();

        /// <summary>Points whose auto-generated label was removed.</summary>
        public List<Point2d> Hidden { get; } = new List<Point2d>();

        /// <summary>
        /// Any point closer than Tolerance matches; a point exactly 0.01 away does not.
        /// </summary>
        public static bool Contains(List<Point2d> list, Point2d p)
        {
            return list.Exists(q => q.GetDistanceTo(p) < Tolerance);
        }

        public static int Remove(List<Point2d> list, Point2d p)
        {
            // Removes every match, so duplicates from repeated edits all go; returns 0 if nothing
            // matched.
            return list.RemoveAll(q => q.GetDistanceTo(p) < Tolerance);
        }
    }
}
