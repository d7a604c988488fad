namespace GifClient.Controls
{
    /// <summary>
    /// Placeholder until the puzzle cell control (issue 6) is written.
    /// </summary>
    public class PzLayItem : System.Windows.Controls.ContentControl
    {
        public string FileName { get; set; }
        public bool Empty => string.IsNullOrEmpty(FileName);
        public bool IsGif { get; set; }
        public double ImgX { get; set; }
        public double ImgY { get; set; }
        public double ImgW { get; set; }
        public double ImgH { get; set; }
        public double ImgScale { get; set; }
        public double Angle { get; set; }
    }
}
