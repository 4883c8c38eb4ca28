// Stands in for the host CAD API (Autodesk.Civil.*): TIN surfaces given by their triangles and alignments along
// a polyline. A host builds them with the constructors below and appends them to model space.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil
{
    public class PointNotOnEntityException : System.Exception
    {
        public PointNotOnEntityException(string message) : base(message) { }
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public sealed class CivilDocument
    {
        private readonly Database _db;
        private CivilDocument(Database db) { _db = db; }

        public static CivilDocument GetCivilDocument(Database db) => db == null ? null : new CivilDocument(db);

        public ObjectIdCollection GetSurfaceIds()
        {
            var ids = new ObjectIdCollection();
            ids.AddRange(_db.Objects.Where(o => o is Surface && !o.IsErased).OrderBy(o => o.Handle.Value).Select(o => o.ObjectId));
            return ids;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class GeneralSurfaceProperties
    {
        internal GeneralSurfaceProperties() { }
        public double MinimumCoordinateX { get; internal set; }
        public double MinimumCoordinateY { get; internal set; }
    }

    public abstract class Surface : Entity
    {
        public string Name { get; set; }
        public abstract GeneralSurfaceProperties GetGeneralProperties();
    }

    public sealed class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public sealed class TinSurfaceTriangle
    {
        internal TinSurfaceTriangle(TinSurfaceVertex a, TinSurfaceVertex b, TinSurfaceVertex c) { Vertex1 = a; Vertex2 = b; Vertex3 = c; }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
    }

    public sealed class TinSurfaceTriangleCollection : IEnumerable<TinSurfaceTriangle>
    {
        private readonly List<TinSurfaceTriangle> _triangles;
        internal TinSurfaceTriangleCollection(List<TinSurfaceTriangle> triangles) { _triangles = triangles; }
        public IEnumerator<TinSurfaceTriangle> GetEnumerator() => _triangles.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>TIN surface made of the given triangles; equal corners share one vertex.</summary>
    public class TinSurface : Surface
    {
        private readonly List<TinSurfaceTriangle> _triangles = new List<TinSurfaceTriangle>();

        public TinSurface(string name, IEnumerable<(Point3d A, Point3d B, Point3d C)> triangles)
        {
            Name = name;
            var vertices = new Dictionary<Point3d, TinSurfaceVertex>();
            TinSurfaceVertex V(Point3d p) => vertices.TryGetValue(p, out var v) ? v : vertices[p] = new TinSurfaceVertex(p);
            foreach (var (a, b, c) in triangles) _triangles.Add(new TinSurfaceTriangle(V(a), V(b), V(c)));
        }

        internal override string DxfName => "AECC_TIN_SURFACE";

        /// <summary>
        /// includeInvisible is ignored and every triangle is returned, while the host leaves out
        /// invisible triangles when it is false.
        /// </summary>
        public TinSurfaceTriangleCollection GetTriangles(bool includeInvisible) => new TinSurfaceTriangleCollection(_triangles.ToList());

        public override GeneralSurfaceProperties GetGeneralProperties()
        {
            var points = _triangles.SelectMany(t => new[] { t.Vertex1, t.Vertex2, t.Vertex3 }).Select(v => v.Location).ToList();
            // Only the minimum X and Y are filled here, unlike the host's general properties,
            // which report the full surface statistics.
            return new GeneralSurfaceProperties
            {
                MinimumCoordinateX = points.Min(p => p.X), MinimumCoordinateY = points.Min(p => p.Y),
            };
        }

        /// <summary>Elevation on the plane of the triangle under the point.</summary>
        public double FindElevationAtXY(double x, double y)
        {
            foreach (var t in _triangles)
            {
                Point3d a = t.Vertex1.Location, b = t.Vertex2.Location, c = t.Vertex3.Location;
                double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(d) < 1e-12) continue;
                double u = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d;
                double v = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
                if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9) return u * a.Z + v * b.Z + (1 - u - v) * c.Z;
            }
            throw new PointNotOnEntityException("Точка вне поверхности «" + Name + "».");
        }
    }

    /// <summary>Volume surface; the stand-in takes its triangles (elevation differences) as given.</summary>
    public sealed class TinVolumeSurface : TinSurface
    {
        public TinVolumeSurface(string name, IEnumerable<(Point3d A, Point3d B, Point3d C)> triangles) : base(name, triangles) { }
        internal override string DxfName => "AECC_TIN_VOLUME_SURFACE";
    }

    /// <summary>Alignment along a polyline path; stations run from StartingStation at the path start.</summary>
    public sealed class Alignment : Entity
    {
        private readonly Polyline _path;

        public Alignment(string name, Polyline path, double startingStation)
        {
            Name = name; _path = path; StartingStation = startingStation;
        }

        internal override string DxfName => "AECC_ALIGNMENT";
        public string Name { get; set; }
        public double StartingStation { get; }
        public double EndingStation => StartingStation + _path.Length;

        /// <summary>Point at a station, moved by the offset to the right of the direction of travel.</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-9 || station > EndingStation + 1e-9)
                throw new ArgumentOutOfRangeException(nameof(station), "Пикет вне трассы «" + Name + "».");
            double distance = Math.Max(0, Math.Min(_path.Length, station - StartingStation));
            var p = _path.GetPointAtDist(distance);
            var d = _path.GetFirstDerivative(_path.GetParameterAtDistance(distance)).GetNormal();
            easting = p.X + d.Y * offset;
            northing = p.Y - d.X * offset;
        }
    }
}
