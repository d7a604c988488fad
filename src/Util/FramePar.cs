namespace GifClient.Util
{
    /// <summary>
    /// One picture of a puzzle cell on PzUtil's timeline: the cell Index, the file, its placement
    /// (X, Y, W, H, Scale, Angle) and the ticks Start..End (ms) it is shown.
    /// </summary>
    public class FramePar
    {
        public int Index { get; set; }

        public int Angle { get; set; }

        public int Start { get; set; }

        public int End { get; set; }

        public float X { get; set; }

        public float Y { get; set; }

        public float W { get; set; }

        public float H { get; set; }

        public float Scale { get; set; }

        public string FileName { get; set; }

        public bool IsStatic { get; set; }
    }

    /// <summary>
    /// One output frame of PzUtil: the rendered PNG and its delay in ms.
    /// </summary>
    public class FrameBase
    {
        public string FileName { get; set; }

        public int Delay { get; set; }
    }
}
