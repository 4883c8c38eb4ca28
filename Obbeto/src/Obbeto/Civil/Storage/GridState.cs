namespace Obbeto.Civil.Storage
{
    // Tracks whether the grid is shown, the signature of the grid it was built on
    // and the merged cell groups, which are dropped once the signature changes.
    public sealed class GridState
    {
        public bool GridBuilt { get; set; }
        /// <summary>
        /// Both strings stay null until assigned, and GridBuilt starts false.
        /// </summary>
        public string Signature { get; set; }   // step, base point and direction of the grid
        public string Groups { get; set; }      // merged cell groups (pipe-separated)
    }
}
