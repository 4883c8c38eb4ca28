/*
 * Selects whether a grid is area-based or linear.
 */
namespace Obbeto.Core.Grid {
 public enum GridKind{Area,Linear}
}
