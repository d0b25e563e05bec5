namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// A range of LEDs on a strip, from Start to End, both included.
    /// </summary>
    public class ChromaRegion
    {
        public int Start { get; }
        public int End { get; }
        public int Length => End - Start + 1;

        public ChromaRegion(int start, int end)
        {
            Start = start;
            End = end;
        }

        public ChromaRegion(ChromaRegion basedOn) : this(basedOn.Start, basedOn.End) { }
    }
}
