namespace Obbeto.Civil.UI
{
    /// <summary>Строка ведомости объёмов в палитре: готовые к показу тексты.</summary>
    public sealed class StatementRowView
    {
        public string Number { get; set; } = "";
        public string Title { get; set; } = "";
        public string Fill { get; set; } = "";
        public string Cut { get; set; } = "";
        /// <summary>Подпункт («в том числе»), показывается с отступом.</summary>
        public bool IsSub { get; set; }
        public bool IsTotal { get; set; }
    }
}
