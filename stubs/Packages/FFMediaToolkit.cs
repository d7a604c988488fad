// Stand-in for the FFMediaToolkit package: MediaFile.Open reads a video's frame size and duration with
// FFProbe (FFMpegCore), and VideoStream.TryGetFrame has the ffmpeg program decode one frame as Bgr24.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using FFMpegCore;

namespace FFMediaToolkit.Decoding
{
    public class VideoStreamInfo
    {
        public Size FrameSize { get; internal set; }

        public TimeSpan Duration { get; internal set; }
    }

    public class VideoStream
    {
        readonly string path;

        internal VideoStream(string path, VideoStreamInfo info)
        {
            this.path = path;
            Info = info;
        }

        public VideoStreamInfo Info { get; }

        /// <summary>Writes the frame at time into buffer as Bgr24 rows stride bytes apart; false when ffmpeg gives no whole frame.</summary>
        public bool TryGetFrame(TimeSpan time, IntPtr buffer, int stride)
        {
            int row = Info.FrameSize.Width * 3, height = Info.FrameSize.Height;
            var start = new ProcessStartInfo(GlobalFFOptions.GetFFMpegBinaryPath())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            // -noautorotate keeps the frame at the size FFProbe reported.
            foreach (string arg in new[] { "-v", "error", "-noautorotate", "-ss", time.TotalSeconds.ToString(CultureInfo.InvariantCulture),
                "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "bgr24", "pipe:1" })
            {
                start.ArgumentList.Add(arg);
            }
            var data = new byte[row * height];
            int read = 0;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.BaseStream;
                int n;
                while (read < data.Length && (n = output.Read(data, read, data.Length - read)) > 0)
                {
                    read += n;
                }
                process.WaitForExit();
                if (read < data.Length || process.ExitCode != 0)
                {
                    return false;
                }
            }
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(data, y * row, buffer + y * stride, row);
            }
            return true;
        }
    }

    /// <summary>Nothing stays open: every frame is a separate ffmpeg run.</summary>
    public class MediaFile
    {
        MediaFile(VideoStream video)
        {
            Video = video;
        }

        public VideoStream Video { get; }

        public static MediaFile Open(string path)
        {
            IMediaAnalysis analysis = FFProbe.Analyse(path);
            var info = new VideoStreamInfo
            {
                FrameSize = new Size(analysis.PrimaryVideoStream.Width, analysis.PrimaryVideoStream.Height),
                Duration = analysis.Duration
            };
            return new MediaFile(new VideoStream(path, info));
        }
    }
}
