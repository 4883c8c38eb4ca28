namespace Obbeto.Civil.Storage
{
    // Tracks whether the grid is built and which layer group it was built from,
    // so Add/Remove/Refresh always rebuild the grid in that group (independent
    // of which group is currently being edited).
    public sealed class GridState
    {
        public bool GridBuilt { get; set; }
        /// <summary>
        /// Both strings stay null until assigned, and GridBuilt starts false.
        /// </summary>
        public string Signature { get; set; }   // arrow group being shown
        public string Groups { get; set; }      // selected group list (pipe-separated)
    }
}
