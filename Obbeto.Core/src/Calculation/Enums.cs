/*
 * Choices for how volume and transition calculations are carried out.
 */
namespace Obbeto.Core.Calculation {
 public enum VolumeMethod{Squares,Exact}
 public enum TransitionFormula{Classic,Triangles}
}
