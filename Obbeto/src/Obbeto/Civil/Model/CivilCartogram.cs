/*
 * Options for cartogram kind, boundary source and rotation reference.
 */
namespace Obbeto.Civil.Model
{
    public enum CartogramType { Area, Linear }
    public enum BoundaryMode { SurfaceOverlap, Polylines }
    public enum RotationMode { World, Ucs, Custom }
}
