using System;
using System.IO;

namespace GifClient.Util
{
    public static class Utils
    {
        /// <summary>
        /// Fits w x h into maxW x maxH keeping the ratio, centred: X, Y are the offsets in the box and
        /// Scale is the new size over the old. Example: 400 x 200 into 100 x 100 gives 100 x 50 at
        /// 0, 25, scale 0.25.
        /// </summary>
        public static (double Width, double Height, double X, double Y, double Scale) Scale(double maxW, double maxH, double w, double h)
        {
            double scale = Math.Min(maxW / w, maxH / h);
            double width = w * scale;
            double height = h * scale;
            return (width, height, (maxW - width) / 2, (maxH - height) / 2, scale);
        }

        /// <summary>
        /// The path itself when no file is there, otherwise the first free "name(n).ext" in the same
        /// folder, e.g. a(1).gif, a(2).gif.
        /// </summary>
        public static string GetName(string path)
        {
            if (!File.Exists(path))
                return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string next = Path.Combine(dir, $"{name}({i}){ext}");
                if (!File.Exists(next))
                    return next;
            }
        }
    }
}
