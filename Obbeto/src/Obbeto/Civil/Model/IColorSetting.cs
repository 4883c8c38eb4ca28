namespace Obbeto.Civil.Model
{
    /// <summary>
    /// A colour given as an index plus R, G and B bytes, which are set together.
    /// </summary>
    public interface IColorSetting
    {
        short ColorIndex { get; }
        byte R { get; }
        byte G { get; }
        byte B { get; }
        void SetColor(short colorIndex, byte r, byte g, byte b);
    }
}
