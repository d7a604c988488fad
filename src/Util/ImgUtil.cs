using GifClient.Model;
using System;

namespace GifClient.Util
{
    /// <summary>
    /// Renders a GMOption's frames and layers into a GIF (issue 4).
    /// </summary>
    public class ImgUtil
    {
        public void Generate(GMOption option, string destGif, int quality, string tempDir) => throw new NotImplementedException("issue 4");
    }
}
