/*
 * Represents a surface as triangles in plan, with one plane per triangle, and answers spatial
 * queries on it. The constructor copies the vertices, drops flat triangles, turns the rest
 * counterclockwise and indexes their bounding boxes in a uniform grid stored in compressed-row
 * form. Query reads that grid to find candidate triangles for a rectangle. ElevationAt uses Query
 * to find the triangle under a point and evaluate its plane, and falls back to a small edge
 * tolerance when no triangle contains the point. BoundaryLoops chains the edges used by a single
 * triangle into rings.
 */
using System;
using System.Collections.Generic;
using Obbeto.Core.Geometry;

namespace Obbeto.Core.Surfaces
{
    /// <summary>
    /// Кусочно-линейная поверхность (TIN).
    /// </summary>
    public sealed class Tin
    {
        private readonly double[] _x, _y, _z;
        private readonly int[] _tri;                  // по 3 индекса на треугольник
        private readonly LinearFunc[] _planes;        // плоскость каждого треугольника
        private readonly BBox[] _triBox;

        // Пространственная сетка.
        private readonly double _gx0, _gy0, _gcell;
        /// <summary>
        /// These are the grid dimensions in cells; cell (i, j) has the flat index j * _gnx + i.
        /// </summary>
        private readonly int _gnx, _gny;
        private readonly int[] _bucketStart;          // CSR: диапазоны треугольников по ячейкам
        private readonly int[] _bucketItems;
        private readonly int[] _triI0, _triJ0;        // ячейка (0,0) каждого треугольника, как её посчитал CellRange

        /// <summary>Допуск принадлежности границе, м.</summary>
        public const double EdgeTolerance = 0.001;

        public int VertexCount => _x.Length;
        public int TriangleCount => _tri.Length / 3;
        public BBox Bounds { get; }

        /// <summary>
        /// Строит поверхность из триангулированной образующей. Вырожденные
        /// треугольники отбрасываются, обратно ориентированные (отрицательная
        /// площадь в плановой проекции) разворачиваются.
        /// </summary>
        public Tin(IReadOnlyList<Vec3> vertices, IReadOnlyList<int> triangles)
        {
            int n = vertices.Count;
            _x = new double[n];
            _y = new double[n];
            _z = new double[n];
            var bounds = BBox.Empty;
            for (int i = 0; i < n; i++)
            {
                _x[i] = vertices[i].X;
                _y[i] = vertices[i].Y;
                _z[i] = vertices[i].Z;
                bounds.Include(new Vec2(_x[i], _y[i]));
            }
            Bounds = bounds;

            var tri = new List<int>(triangles.Count);
            var planes = new List<LinearFunc>(triangles.Count / 3);
            // The loop stops at the last complete triple, so one or two trailing indices are
            // ignored. Triangle indices used throughout refer to the retained triangles, not to
            // the input order.
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                // orient is twice the signed plan area and is positive for counterclockwise order.
                // Swapping b and c makes every stored triangle counterclockwise; the inside test
                // in ElevationAt and the ring direction in BoundaryLoops both rely on this.
                // Triangles whose plane cannot be built are skipped too.
                double orient = (_x[b] - _x[a]) * (_y[c] - _y[a]) - (_x[c] - _x[a]) * (_y[b] - _y[a]);
                if (System.Math.Abs(orient) < 1e-10)
                    continue;
                if (orient < 0)
                    (b, c) = (c, b);
                if (!LinearFunc.TryFromPoints(V(a), V(b), V(c), out var plane))
                    continue;
                tri.Add(a); tri.Add(b); tri.Add(c);
                planes.Add(plane);
            }
            _tri = tri.ToArray();
            _planes = planes.ToArray();

            int tc = _planes.Length;
            _triBox = new BBox[tc];
            for (int t = 0; t < tc; t++)
            {
                var box = BBox.Empty;
                for (int k = 0; k < 3; k++)
                    box.Include(new Vec2(_x[_tri[3 * t + k]], _y[_tri[3 * t + k]]));
                _triBox[t] = box;
            }

            // Размер ячейки ~ средний размер треугольника, ячеек не больше
            // двух тысяч по одной оси.
            double w = System.Math.Max(bounds.Width, 1e-6), h = System.Math.Max(bounds.Height, 1e-6);
            // For example, a 1000 by 1000 m area with 20000 triangles gives sqrt(50) × 1.5 ≈ 10.6
            // m. The floor of 1000 / 2048 ≈ 0.49 m does not apply here, and each axis gets
            // ceil(1000 / 10.6) + 1 = 96 cells.
            double cell = tc > 0 ? System.Math.Sqrt(w * h / tc) * 1.5 : System.Math.Max(w, h);
            cell = System.Math.Max(cell, System.Math.Max(w, h) / 2048.0);
            _gcell = System.Math.Max(cell, 1e-6);
            _gx0 = bounds.IsEmpty ? 0 : bounds.MinX;
            _gy0 = bounds.IsEmpty ? 0 : bounds.MinY;
            // The extra cell gives room for coordinates equal to the maximum. CellRange clamps any
            // index that still falls outside.
            _gnx = System.Math.Max(1, (int)System.Math.Ceiling(w / _gcell) + 1);
            _gny = System.Math.Max(1, (int)System.Math.Ceiling(h / _gcell) + 1);

            // CSR: сначала диапазоны ячеек, затем их заполнение.
            _triI0 = new int[tc];
            _triJ0 = new int[tc];
            var start = new int[_gnx * _gny + 1];
            // The first pass counts the triangles in each cell, storing the count for cell c at c
            // + 1. The prefix sum below then leaves start[c] as the first slot of cell c, and the
            // last element as the total.
            for (int t = 0; t < tc; t++)
            {
                CellRange(_triBox[t], out int i0, out int j0, out int i1, out int j1);
                _triI0[t] = i0;
                _triJ0[t] = j0;
                for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    start[j * _gnx + i + 1]++;
            }
            for (int k = 1; k < start.Length; k++)
                start[k] += start[k - 1];
            _bucketStart = start;
            _bucketItems = new int[start[start.Length - 1]];
            var cursor = new int[_gnx * _gny];
            // The second pass fills the slots, with cursor holding the next free slot of each
            // cell. It calls CellRange on the same boxes as the first pass, so each cell receives
            // exactly the counted number of entries.
            for (int t = 0; t < tc; t++)
            {
                CellRange(_triBox[t], out int i0, out int j0, out int i1, out int j1);
                for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    int c = j * _gnx + i;
                    _bucketItems[_bucketStart[c] + cursor[c]++] = t;
                }
            }
        }

        /// <summary>
        /// Строит поверхность из списка треугольников с физическими вершинами,
        /// объединяя совпадающие в плановой проекции вершины (допуск
        /// определяет размер ячейки сетки склейки).
        /// </summary>
        public static Tin FromTriangles(IEnumerable<(Vec3 A, Vec3 B, Vec3 C)> triangles, double mergeTolerance = 1e-6)
        {
            var verts = new List<Vec3>();
            var index = new Dictionary<(long, long), int>();
            var tri = new List<int>();
            // Plan positions are snapped to whole multiples of the tolerance. Points that snap to
            // the same pair share one vertex and keep the Z of the first point seen. With 1e-6, x
            // values of 0.0000004 and 0.0000006 snap to 0 and 1 and stay separate.
            double inv = 1.0 / mergeTolerance;
            int Get(Vec3 p)
            {
                var key = ((long)System.Math.Round(p.X * inv), (long)System.Math.Round(p.Y * inv));
                if (!index.TryGetValue(key, out int found))
                {
                    found = verts.Count;
                    verts.Add(p);
                    index.Add(key, found);
                }
                return found;
            }
            foreach (var (a, b, c) in triangles)
            {
                tri.Add(Get(a));
                tri.Add(Get(b));
                tri.Add(Get(c));
            }
            // A triangle whose corners merged into fewer than three vertices becomes degenerate,
            // and the constructor drops it.
            return new Tin(verts, tri);
        }

        private Vec3 V(int i) => new Vec3(_x[i], _y[i], _z[i]);

        /// <summary>
        /// Ячейки сетки, покрывающие прямоугольник; вычисляются с таким же
        /// округлением, как при построении, чтобы грани попадали в ячейки.
        /// </summary>
        private void CellRange(BBox b, out int i0, out int j0, out int i1, out int j1)
        {
            // Each index is the floor of the offset divided by the cell size, clamped into the
            // grid, so box edges outside the bounds map to the border cells.
            i0 = Clamp((int)System.Math.Floor((b.MinX - _gx0) / _gcell), _gnx);
            j0 = Clamp((int)System.Math.Floor((b.MinY - _gy0) / _gcell), _gny);
            i1 = Clamp((int)System.Math.Floor((b.MaxX - _gx0) / _gcell), _gnx);
            j1 = Clamp((int)System.Math.Floor((b.MaxY - _gy0) / _gcell), _gny);
        }

        private static int Clamp(int v, int n) => v < 0 ? 0 : (v >= n ? n - 1 : v);

        /// <summary>
        /// Индексы треугольников, чьи боксы пересекают прямоугольник. Каждый
        /// треугольник учитывается ровно в одной ячейке прямоугольника (ячейка
        /// своей «минимумовой» угловой ячейки бокса), поэтому дубликатов нет.
        /// </summary>
        public void Query(BBox box, List<int> output)
        {
            output.Clear();
            if (_planes.Length == 0 || !box.Intersects(Bounds))
                return;
            CellRange(box, out int i0, out int j0, out int i1, out int j1);
            for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                int c = j * _gnx + i;
                for (int k = _bucketStart[c]; k < _bucketStart[c + 1]; k++)
                {
                    int t = _bucketItems[k];
                    // A triangle is listed in every cell its box covers, but it is reported from
                    // only one cell: the first overlap of its own range with the query range. A
                    // triangle in columns 2–5 queried over columns 4–7 is reported at column 4.
                    // The box test then drops triangles that share cells but not area.
                    if (i != System.Math.Max(i0, _triI0[t]) || j != System.Math.Max(j0, _triJ0[t]))
                        continue;
                    if (_triBox[t].Intersects(box))
                        output.Add(t);
                }
            }
        }

        /// <summary>
        /// t is an index as returned by Query.
        /// </summary>
        public void GetTriangle(int t, out Vec2 a, out Vec2 b, out Vec2 c)
        {
            int ia = _tri[3 * t], ib = _tri[3 * t + 1], ic = _tri[3 * t + 2];
            a = new Vec2(_x[ia], _y[ia]);
            b = new Vec2(_x[ib], _y[ib]);
            c = new Vec2(_x[ic], _y[ic]);
        }

        public LinearFunc Plane(int t) => _planes[t];

        public BBox TriangleBounds(int t) => _triBox[t];

        /// <summary>Отметка поверхности в точке; null вне её плановой проекции.</summary>
        public double? ElevationAt(Vec2 p)
        {
            var candidates = new List<int>(8);
            Query(new BBox(p.X, p.Y, p.X, p.Y), candidates);
            foreach (int t in candidates)
            {
                GetTriangle(t, out var a, out var b, out var c);
                // Because every triangle is counterclockwise, p is inside when all three edge
                // cross products are non-negative. eps is a small negative margin scaled by the
                // doubled area, so points on an edge count as inside. The first matching candidate
                // wins.
                double area = Vec2.Cross(b - a, c - a);
                double eps = -1e-9 * System.Math.Abs(area);
                if (Vec2.Cross(b - a, p - a) >= eps && Vec2.Cross(c - b, p - b) >= eps
                    && Vec2.Cross(a - c, p - c) >= eps)
                    return _planes[t].Eval(p);
            }
            // Граница области и точки замера за ней: окно EdgeTolerance,
            // ближайший по плановому расстоянию треугольник.
            Query(new BBox(p.X - EdgeTolerance, p.Y - EdgeTolerance, p.X + EdgeTolerance, p.Y + EdgeTolerance), candidates);
            // This fallback finds, within EdgeTolerance, the triangle with the nearest edge; on a
            // tie the later candidate wins. Its plane is then extrapolated at p. A point farther
            // than 1 mm from every triangle gives null.
            int best = -1;
            double bestDist = EdgeTolerance;
            foreach (int t in candidates)
            {
                GetTriangle(t, out var a, out var b, out var c);
                double d = System.Math.Min(SegmentDistance(p, a, b),
                    System.Math.Min(SegmentDistance(p, b, c), SegmentDistance(p, c, a)));
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            return best >= 0 ? _planes[best].Eval(p) : (double?)null;
        }

        private static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            double d2 = Vec2.Dot(ab, ab);
            // Clamps the projection parameter to [0, 1]. For a = (0, 0), b = (10, 0) and p = (12,
            // 3), t = 1.2 becomes 1, so the distance is to (10, 0), about 3.61. A zero-length
            // segment gives the distance to a.
            double t = d2 > 0 ? System.Math.Max(0.0, System.Math.Min(1.0, Vec2.Dot(p - a, ab) / d2)) : 0.0;
            return Vec2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Граничные контуры поверхности: ребра, принадлежащие ровно одному
        /// треугольнику, сцепленные в замкнутые кольца.
        /// </summary>
        public List<List<Vec2>> BoundaryLoops()
        {
            // Packs an unordered vertex pair into one long, with the smaller index in the upper
            // half, so both directions of an edge share a key.
            long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            var counts = new Dictionary<long, int>(TriangleCount * 2, MixedLongComparer.Instance);
            int tc = TriangleCount;
            for (int t = 0; t < tc; t++)
            for (int k = 0; k < 3; k++)
            {
                long key = Key(_tri[3 * t + k], _tri[3 * t + (k + 1) % 3]);
                counts.TryGetValue(key, out int c);
                counts[key] = c + 1;
            }
            // Edges counted once are boundary edges, each kept in its triangle's direction a → b.
            // With counterclockwise triangles the interior lies to the left, so outer rings run
            // counterclockwise and holes run clockwise. An edge shared by three or more triangles
            // is not a boundary edge.
            var next = new Dictionary<int, List<int>>();
            int boundary = 0;
            for (int t = 0; t < tc; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = _tri[3 * t + k], b = _tri[3 * t + (k + 1) % 3];
                if (counts[Key(a, b)] != 1)
                    continue;
                if (!next.TryGetValue(a, out var list))
                    next[a] = list = new List<int>(1);
                list.Add(b);
                boundary++;
            }
            var loops = new List<List<Vec2>>();
            // Each pass starts at any vertex that still has an outgoing edge. It follows edges,
            // removing each one as it goes, until it returns to the start or reaches a vertex with
            // no edges left. Where a vertex has several outgoing edges, the last one added is
            // taken. Rings do not repeat their start point, and rings with fewer than three points
            // are dropped.
            while (boundary > 0)
            {
                int start = -1;
                foreach (var kv in next)
                    if (kv.Value.Count > 0) { start = kv.Key; break; }
                if (start < 0)
                    break;
                var ring = new List<Vec2>();
                int cur = start;
                int guard = 0;
                do
                {
                    ring.Add(new Vec2(_x[cur], _y[cur]));
                    var list = next[cur];
                    int to = list[list.Count - 1];
                    list.RemoveAt(list.Count - 1);
                    boundary--;
                    cur = to;
                } while (++guard <= 10000000 && cur != start && next.TryGetValue(cur, out var l) && l.Count > 0);
                if (ring.Count >= 3)
                    loops.Add(ring);
            }
            return loops;
        }

        /// <summary>
        /// Перемешивающий хэш для ключей пар вершин.
        /// </summary>
        private sealed class MixedLongComparer : IEqualityComparer<long>
        {
            public static readonly MixedLongComparer Instance = new MixedLongComparer();
            public bool Equals(long x, long y) => x == y;
            /// <summary>
            /// Keys hold vertex indices in both halves. The default long hash XORs the halves, so
            /// pairs such as (1, 2) and (0, 3) would collide; this hash mixes all the bits before
            /// folding them to 32.
            /// </summary>
            public int GetHashCode(long v)
            {
                ulong z = (ulong)(v + unchecked((long)0x9E3779B97F4A7C15));
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
                z ^= z >> 31;
                return unchecked((int)z ^ (int)(z >> 32));
            }
        }
    }
}
