/*
 * Builds an animated GIF collage. Up to nine source pictures, each either a GIF or a still image,
 * are placed in the cells of a numbered layout ("00" to "13"), framed by a coloured border, and
 * written frame by frame to one file. Generate drives the work in order: DecodeLayout turns every
 * cell into timed frame entries through DecodeCell, and GetFrameByDelay cuts the shared timeline
 * into spans in which no cell changes. DrawImg then renders each span as a PNG in the temp folder
 * through the matching DrawLayout method, and Generate feeds those PNGs to GifFile. Times are
 * integer ticks on one timeline, and each frame entry covers the closed tick range Start..End. The
 * same layout code goes to DecodeLayout and DrawImg, so the number of decoded cells matches the
 * cells drawn.
 */
using GifClient.Gif.Encoder;
using GifClient.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Color = System.Windows.Media.Color;
using IO = System.IO;

namespace GifClient.Util {
    /// <summary>
    /// Keeps only the two paths as state, so each Generate call depends on its arguments and on the
    /// files it writes.
    /// </summary>
    public class PzUtil {
        /// <summary>
        /// Receives the decoded GIF frames under GUID names and the composed frames as 0.png, 1.png
        /// and so on; composed names restart at 0 on every Generate call.
        /// </summary>
        private string tempDir;
        /// <summary>
        /// Path of the finished GIF; File.Create in Generate replaces any file already there.
        /// </summary>
        private string saveFile;

        /// <summary>
        /// Only stores the paths and touches no file. The temp folder must exist before Generate
        /// runs, because the FileStream that writes each frame PNG does not create directories.
        /// </summary>
        public PzUtil(string save, int quality, string tempDir) {
            this.tempDir = tempDir;
            saveFile = save;
        }

        /// <summary>
        /// w and h are the layout size before scaling; the canvas, the border width and every crop
        /// offset are multiplied by scale. Decoding, timeline slicing and PNG rendering all finish
        /// before the output file is opened, so a failure in those steps leaves an existing file at
        /// saveFile as it was.
        /// </summary>
        public void Generate(int w, int h, string layoutType, List<Controls.PzLayItem> items, int borderWidth, string borderColor, float scale) {

            // Convert.ToInt32 rounds to the nearest integer, sending halves to the even neighbour;
            // w 300 at scale 1.5 gives 450.
            int outWidth = Convert.ToInt32(w * scale);
            int outHeight = Convert.ToInt32(h * scale);
            List<FramePar> list = DecodeLayout(layoutType, items);
            // The border is scaled and rounded the same way: 3 at scale 1.5 is 4.5, which rounds
            // to 4. Each returned entry names one composed PNG and the number of ticks it stays on
            // screen.
            List<FrameBase> frameList = GetFrameByDelay(outWidth, outHeight, list, layoutType, Convert.ToInt32(borderWidth * scale), borderColor, scale);
            using (var file = IO.File.Create(saveFile)) {
                // The GifFile sits inside the stream's using block, so it is disposed before the
                // stream it writes to.
                using (var gif = new GifFile(file) {
                    UseGlobalColorTable = false,
                    TransparentColor = System.Windows.Media.Colors.Transparent,
                    MaximumNumberColor = 256,
                    UseFullTransparency = true,
                    SamplingFactor = 1
                }) {
                    // Declared outside the loop, so a frame whose pixel format is neither 32-bit
                    // ARGB nor 24-bit RGB reuses the previous frame's value, or 0 before the first
                    // frame.
                    int bytesPerPixel = 0;
                    // Every frame is handed to the encoder with the full output size at origin
                    // 0,0.
                    Int32Rect rect = new Int32Rect(0, 0, outWidth, outHeight);
                    // Frames are added in the order GetFrameByDelay produced them, which is
                    // timeline order.
                    foreach (var o in frameList) {
                        // Each composed PNG is reopened through System.Drawing to get raw pixel
                        // bytes for the encoder.
                        using (Bitmap map = new Bitmap(o.FileName)) {
                            if (map.PixelFormat == PixelFormat.Format32bppArgb) {
                                bytesPerPixel = 4;
                            } else if (map.PixelFormat == PixelFormat.Format24bppRgb) {
                                bytesPerPixel = 3;
                            }
                            // LockBits exposes the pixels in their stored format. The copy below
                            // takes Width * Height * bytesPerPixel bytes starting at Scan0, so a
                            // 450 by 300 ARGB frame yields 540000 bytes.
                            var bit = map.LockBits(new Rectangle(0, 0, map.Width, map.Height), ImageLockMode.ReadOnly, map.PixelFormat);
                            byte[] buffer = new byte[map.Width * map.Height * bytesPerPixel];
                            Marshal.Copy(bit.Scan0, buffer, 0, buffer.Length);
                            // o.Delay is the tick count from GetFrameByDelay, passed on without
                            // conversion.
                            gif.AddFrame(buffer, rect, Convert.ToInt32(o.Delay), false);
                            // The pixels already sit in the managed buffer at this point, so
                            // unlocking does not affect the frame just added.
                            map.UnlockBits(bit);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Walks the shared tick timeline and emits one composed frame for each span in which the
        /// set of active entries stays the same. Each pass jumps to the smallest End among the
        /// active entries, so a frame change in any cell starts a new output frame. Example: cell 0
        /// has frames 0..50 and 51..80, and cell 1 has a still picture stretched to 0..80. Pass one
        /// at tick 1 finds End 50 and emits 50 ticks. Pass two at tick 51 finds End 80 and emits 30
        /// ticks, and the loop stops because 80 is not below 80.
        /// </summary>
        private List<FrameBase> GetFrameByDelay(int w, int h, List<FramePar> pairs, string layoutType, int bWidth, string bColor, float scale) {
            List<FrameBase> frameBaseList = new List<FrameBase>();
            // allDelay is the current tick, lower is the End of the previous output frame, and
            // index numbers the output frames for their PNG names.
            int allDelay = 0;
            int lower = 0;
            int index = 0;
            // The timeline runs until the longest source finishes; shorter sources are padded in
            // DecodeLayout so every tick has something to draw in every cell.
            int maxDelay = pairs.Max(o => o.End);
            // Each pass steps one tick past the previous boundary, which the Start = previous
            // total + 1 convention in DecodeCell and DecodeLayout relies on so the next frame is
            // found.
            do {
                allDelay += 1;
                // Keeps the entries active at this tick, sorts them by Start descending, then
                // regroups them per cell. Within each cell's run the latest-starting entry comes
                // first, and that is the entry DrawColRow's Find picks.
                var list = pairs.Where(o => o.Start <= allDelay && allDelay <= o.End).OrderByDescending(o => o.Start).GroupBy(o => o.Index, group => group).SelectMany(group => group).ToList();
                // List.Min throws if nothing is active at this tick. The Start = End + 1 chaining
                // in DecodeCell and the padding in DecodeLayout are what keep each tick up to
                // maxDelay covered.
                allDelay = list.Min(o => o.End);
                // FileMode.Create in the DrawLayout methods overwrites any 0.png, 1.png and so on
                // left from an earlier call.
                string saveFrameImge = IO.Path.Combine(tempDir, $"{index}.png");
                DrawImg(list, w, h, bWidth, bColor, layoutType, scale, saveFrameImge);
                // The delay is the span since the previous boundary. For the first frame lower is
                // still 0, so both branches give the same number.
                frameBaseList.Add(new FrameBase() { FileName = saveFrameImge, Delay = (index == 0 ? allDelay : (allDelay - lower)) });
                index += 1;
                lower = allDelay;
            }
            while (allDelay < maxDelay);
            return frameBaseList;
        }

        /// <summary>
        /// Expands the cells of a layout into frame entries, then pads them so every cell lasts as
        /// long as the longest one. The layout code fixes how many leading items are read (2, 3, 4,
        /// 6 or 9), in the cell order the DrawLayout methods use. items must hold at least that
        /// many entries, or the indexer throws. Any other code leaves the list empty, and
        /// GetFrameByDelay then fails at its Max call.
        /// </summary>
        private List<FramePar> DecodeLayout(string layoutType, List<Controls.PzLayItem> items) {
            List<FramePar> list = new List<FramePar>();
            switch (layoutType) {
                case "00":
                case "01":
                    list.AddRange(DecodeCell(items[0], 0));
                    list.AddRange(DecodeCell(items[1], 1));
                    break;
                case "02":
                case "03":
                case "04":
                case "05":
                case "07":
                case "08":
                    list.AddRange(DecodeCell(items[0], 0));
                    list.AddRange(DecodeCell(items[1], 1));
                    list.AddRange(DecodeCell(items[2], 2));
                    break;
                case "06":
                case "09":
                case "10":
                case "11":
                    list.AddRange(DecodeCell(items[0], 0));
                    list.AddRange(DecodeCell(items[1], 1));
                    list.AddRange(DecodeCell(items[2], 2));
                    list.AddRange(DecodeCell(items[3], 3));
                    break;
                case "12":
                    list.AddRange(DecodeCell(items[0], 0));
                    list.AddRange(DecodeCell(items[1], 1));
                    list.AddRange(DecodeCell(items[2], 2));
                    list.AddRange(DecodeCell(items[3], 3));
                    list.AddRange(DecodeCell(items[4], 4));
                    list.AddRange(DecodeCell(items[5], 5));
                    break;
                case "13":
                    list.AddRange(DecodeCell(items[0], 0));
                    list.AddRange(DecodeCell(items[1], 1));
                    list.AddRange(DecodeCell(items[2], 2));
                    list.AddRange(DecodeCell(items[3], 3));
                    list.AddRange(DecodeCell(items[4], 4));
                    list.AddRange(DecodeCell(items[5], 5));
                    list.AddRange(DecodeCell(items[6], 6));
                    list.AddRange(DecodeCell(items[7], 7));
                    list.AddRange(DecodeCell(items[8], 8));
                    break;
            }
            // The entry with the largest End sets the total length. On a tie the earlier entry in
            // list order wins, because OrderByDescending is a stable sort.
            var maxEndItem = list.OrderByDescending(o => o.End).FirstOrDefault();
            // ToList materialises the groups before the loop, so adding entries to list inside the
            // loop does not disturb the enumeration.
            var groups = list.GroupBy(o => o.Index).ToList();
            foreach (var group in groups) {
                // The cell that owns the longest run needs no padding.
                if (group.Key != maxEndItem.Index) {
                    var sameItems = group.ToList();
                    // A still picture or one-frame GIF is stretched in place: its single entry
                    // goes from 0..1 (or 0..delay) to 0..total, for example 0..80.
                    if (sameItems.Count == 1) {
                        sameItems[0].End = maxEndItem.End;
                        continue;
                    }
                    // A multi-frame cell that ends early gets one extra entry copying its first
                    // frame for the rest of the timeline. With frames 0..20 and 21..40 against a
                    // total of 80, the copy covers 41..80.
                    int maxEnd = sameItems.Max(o => o.End);
                    var item = sameItems[0];
                    // Start is one past this cell's last End, matching the tick convention used in
                    // DecodeCell.
                    list.Add(new FramePar() { Index = item.Index, Angle = item.Angle, FileName = item.FileName, X = item.X, Y = item.Y, H = item.H, W = item.W, Scale = item.Scale, IsStatic = item.IsStatic, End = maxEndItem.End, Start = maxEnd + 1 });
                }
            }
            return list;

        }

        /// <summary>
        /// Turns one cell into frame entries tagged with the cell index and carrying its crop
        /// rectangle, zoom and angle. For a GIF, each frame is saved as a GUID-named PNG in tempDir
        /// and gets a tick range directly after the previous one: delays 50 and 30 give 0..50 and
        /// 51..80. Only the first frame starts at 0; later frames start one tick past the previous
        /// End, so the ranges never share a tick.
        /// </summary>
        private List<FramePar> DecodeCell(Controls.PzLayItem item, int index) {
            List<FramePar> list = new List<FramePar>();
            if (item.IsGif) {
                int total = 0;
                using GifDecoder gifDecoder = new GifDecoder(item.FileName);
                for (int i = 0; i < gifDecoder.FrameCount; i++) {
                    var saveTo = IO.Path.Combine(tempDir, $"{Guid.NewGuid().ToString()}.png");
                    int delay = gifDecoder.GetFrame(i, saveTo);
                    // A zero delay is replaced with 100 ticks, so such a frame still takes up time
                    // on the timeline instead of an empty range.
                    if (delay == 0)
                        delay = 100;
                    // total holds the previous frame's End. The (int) cast truncates the angle, so
                    // 12.7 degrees becomes 12.
                    list.Add(new FramePar() { Index = index, X = (float)item.ImgX, Y = (float)item.ImgY, W = (float)item.ImgW, H = (float)item.ImgH, Scale = (float)item.ImgScale, Angle = (int)item.Angle, FileName = saveTo, Start = total + (i == 0 ? 0 : 1), End = total + delay });
                    total += delay;
                }
            } else {
                // A still picture covers only 0..1 here; DecodeLayout later stretches its End to
                // the full animation length.
                list.Add(new FramePar() { Index = index, IsStatic = true, X = (float)item.ImgX, Y = (float)item.ImgY, W = (float)item.ImgW, H = (float)item.ImgH, Scale = (float)item.ImgScale, Angle = (int)item.Angle, FileName = item.FileName, Start = 0, End = 1 });
            }
            return list;
        }

        /// <summary>
        /// Resolves the border colour once per composed frame and hands the active entries to the
        /// DrawLayout method for the code; each of those writes exactly one PNG to save.
        /// </summary>
        private void DrawImg(List<FramePar> list, int imgw, int imgh, int border, string color, string layoutType, float scale, string save) {
            // A colour string SKColor cannot parse falls back to black instead of failing.
            if (!SkiaSharp.SKColor.TryParse(color, out var skColor))
                skColor = SkiaSharp.SKColors.Black;
            // Each case must match a DecodeLayout case with the same cell count, because each
            // drawing method looks up cells 0 to n-1 by index.
            switch (layoutType) {
                case "00":
                    DrawLayout00(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "01":
                    DrawLayout01(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "02":
                    DrawLayout02(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "03":
                    DrawLayout03(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "04":
                    DrawLayout04(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "05":
                    DrawLayout05(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "06":
                    DrawLayout06(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "07":
                    DrawLayout07(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "08":
                    DrawLayout08(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "09":
                    DrawLayout09(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "10":
                    DrawLayout10(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "11":
                    DrawLayout11(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "12":
                    DrawLayout12(list, imgw, imgh, border, skColor, scale, save);
                    break;
                case "13":
                    DrawLayout13(list, imgw, imgh, border, skColor, scale, save);
                    break;
            }
        }

        /// <summary>
        /// Paints the current frame of one cell into the rectangle held by path. The entry is found
        /// by cell index, taking the first match, which GetFrameByDelay's ordering makes the
        /// latest-starting active entry; a cell with no entry is left unpainted. The picture is
        /// rotated if needed and resized by its own Scale times the output scale. A W by H window
        /// at X, Y, all multiplied by scale, is then cut from it and stretched onto the cell.
        /// </summary>
        private void DrawColRow(List<FramePar> list, int index, SkiaSharp.SKCanvas canvas, SkiaSharp.SKPath path, float scale) {
            var find = list.Find(o => o.Index == index);
            if (find == null)
                return;
            // In C#, -360 % 360 is 0, so any multiple of 360, negatives included, decodes the file
            // directly and skips Rotate.
            using (SkiaSharp.SKBitmap bit = find.Angle % 360 == 0 ? SkiaSharp.SKBitmap.Decode(find.FileName) : Rotate(find.FileName, find.Angle))
            using (SkiaSharp.SKBitmap resize = bit.Resize(new SkiaSharp.SKImageInfo(Convert.ToInt32(bit.Width * find.Scale * scale), Convert.ToInt32(bit.Height * find.Scale * scale)), SkiaSharp.SKFilterQuality.Medium)) {
                // The source rectangle uses absolute X and Y, so an offset of -20 at scale 2 reads
                // from pixel 40. The destination is the cell's bounds, so the cut window is
                // stretched to fill the cell exactly.
                canvas.DrawBitmap(resize, SkiaSharp.SKRect.Create(Math.Abs(find.X * scale), Math.Abs(find.Y * scale), find.W * scale, find.H * scale), path.Bounds);
            }
        }

        /// <summary>
        /// Returns a new bitmap, owned by the caller, holding the picture rotated about its centre
        /// on a canvas just large enough for the rotated bounds; the decoded source is disposed on
        /// return.
        /// </summary>
        public static SkiaSharp.SKBitmap Rotate(string fileName, double angle) {
            using SkiaSharp.SKBitmap bitmap = SkiaSharp.SKBitmap.Decode(fileName);
            var radians = Math.PI * angle / 180.0;
            float sin = (float)Math.Abs(Math.Sin(radians));
            float cos = (float)Math.Abs(Math.Cos(radians));
            var origWidth = bitmap.Width;
            var origHeight = bitmap.Height;
            // Size of the rotated bounding box. A 100 by 50 picture at 90 degrees becomes 50 by
            // 100. At 45 degrees both sides come to about 106.07, which the (int) cast truncates
            // to 106.
            var desWidth = (int)(cos * origWidth + sin * origHeight);
            var desHeight = (int)(cos * origHeight + sin * origWidth);
            var skBitmap = new SkiaSharp.SKBitmap(desWidth, desHeight, false);
            using (var canvas = new SkiaSharp.SKCanvas(skBitmap)) {
                // Moves the origin to the new canvas centre, rotates about it, then shifts back by
                // half the original size so the picture's centre lands on the canvas centre; all
                // the halves use integer division.
                canvas.Translate(desWidth / 2, desHeight / 2);
                canvas.RotateDegrees((float)angle);
                canvas.Translate(-origWidth / 2, -origHeight / 2);
                canvas.DrawBitmap(bitmap, new SkiaSharp.SKPoint());
            }
            return skBitmap;
        }

        /// <summary>
        /// Two cells side by side, with border gaps around and between them: cell 0 on the left,
        /// cell 1 on the right. With imgw 450 and border 4, each cell is (450 - 12) / 2 = 219 wide,
        /// starting at x 4 and 227 and leaving 4 pixels at the right edge.
        /// </summary>
        private void DrawLayout00(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            // skPath starts as the whole canvas. The cell rectangles are subtracted from it below,
            // and what remains is the border area that gets the solid colour.
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 3f) / 2f;
            var h = (imgh - border * 2f);

            SkiaSharp.SKPath row1 = new();
            row1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row2 = new();
            row2.AddRect(SkiaSharp.SKRect.Create(border + w + border, border, w, h));

            // Pictures are drawn first and the border fill afterwards. The fill covers only the
            // area outside the cells, so it frames the pictures without painting over them.
            DrawColRow(list, 0, canvas, row1, scale);
            DrawColRow(list, 1, canvas, row2, scale);

            // Op returns a new path, so skPath is reassigned after every subtraction.
            skPath = skPath.Op(row1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2, SkiaSharp.SKPathOp.Difference);
            row1.Dispose();
            row2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            // The encoded PNG goes into a stream opened with FileMode.Create, which replaces a
            // file of the same name; the stream closes when the method returns.
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// DrawLayout00 turned on its side: two full-width cells stacked, cell 0 on top, each (imgh
        /// - 3 * border) / 2 high.
        /// </summary>
        private void DrawLayout01(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);

            var w = (imgw - border * 2f);
            var h = (imgh - border * 3f) / 2f;

            SkiaSharp.SKPath col1 = new();
            col1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath col2 = new();
            col2.AddRect(SkiaSharp.SKRect.Create(border, border + h + border, w, h));

            DrawColRow(list, 0, canvas, col1, scale);
            DrawColRow(list, 1, canvas, col2, scale);

            skPath = skPath.Op(col1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(col2, SkiaSharp.SKPathOp.Difference);
            col1.Dispose();
            col2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Three cells. Cell 0 fills the left half at full height (h2), and cells 1 and 2 stack in
        /// the right half at half height (h1).
        /// </summary>
        private void DrawLayout02(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);

            var w = (imgw - border * 3f) / 2f;
            var h1 = (imgh - border * 3f) / 2f;
            var h2 = (imgh - border * 2f);

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h2));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border + w + border, border, w, h1));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(border + w + border, border + h1 + border, w, h1));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row2_1, scale);
            DrawColRow(list, 2, canvas, row2_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Mirror of DrawLayout02. Cells 0 and 2 stack in the left half at half height (h2), and
        /// cell 1 fills the right half at full height (h1); h1 and h2 swap roles compared with
        /// DrawLayout02.
        /// </summary>
        private void DrawLayout03(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));
            var w = (imgw - border * 3f) / 2f;
            var h1 = (imgh - border * 2f);
            var h2 = (imgh - border * 3f) / 2f;
            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h2));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border + w + border, border, w, h1));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(border, border + h2 + border, w, h2));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row2_1, scale);
            DrawColRow(list, 2, canvas, row2_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Cell 0 spans the full width of the top half, and cells 1 and 2 share the bottom half
        /// side by side.
        /// </summary>
        private void DrawLayout04(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));
            var w = (imgw - border * 3f) / 2f;
            var fullWidth = (imgw - border * 2f);
            var h2 = (imgh - border * 3f) / 2f;
            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, fullWidth, h2));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border, border + h2 + border, w, h2));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(border + w + border, border + h2 + border, w, h2));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row2_1, scale);
            DrawColRow(list, 2, canvas, row2_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Inverse of DrawLayout04: cells 0 and 1 share the top half, and cell 2 spans the full
        /// width below. Later cells are placed from the Bounds of earlier ones, so each starts
        /// border pixels past its neighbour.
        /// </summary>
        private void DrawLayout05(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w1 = (imgw - border * 3f) / 2f;
            var w2 = (imgw - border * 2f);
            var h = (imgh - border * 3f) / 2f;

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w1, h));
            SkiaSharp.SKPath row1_2 = new();
            row1_2.AddRect(SkiaSharp.SKRect.Create(row1_1.Bounds.Right + border, border, w1, h));
            SkiaSharp.SKPath row2 = new();
            row2.AddRect(SkiaSharp.SKRect.Create(border, row1_1.Bounds.Bottom + border, w2, h));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row1_2, scale);
            DrawColRow(list, 2, canvas, row2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row1_2.Dispose();
            row2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Two by two grid in reading order: cells 0 and 1 on top, 2 and 3 below. Cell 3 takes its
        /// left edge from cell 1 and its top from cell 1's bottom plus the border.
        /// </summary>
        private void DrawLayout06(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 3f) / 2f;
            var h = (imgh - border * 3f) / 2f;

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row1_2 = new();
            row1_2.AddRect(SkiaSharp.SKRect.Create(row1_1.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border, row1_1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Left, row1_2.Bounds.Bottom + border, w, h));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row1_2, scale);
            DrawColRow(list, 2, canvas, row2_1, scale);
            DrawColRow(list, 3, canvas, row2_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row1_2.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Three full-width rows, each (imgh - 4 * border) / 3 high. With imgh 300 and border 6
        /// that is 92, with rows starting at y 6, 104 and 202.
        /// </summary>
        private void DrawLayout07(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var h = (imgh - border * 4f) / 3f;
            var w = (imgw - border * 2f);

            SkiaSharp.SKPath row1 = new();
            row1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row2 = new();
            row2.AddRect(SkiaSharp.SKRect.Create(border, row1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row3 = new();
            row3.AddRect(SkiaSharp.SKRect.Create(border, row2.Bounds.Bottom + border, w, h));

            DrawColRow(list, 0, canvas, row1, scale);
            DrawColRow(list, 1, canvas, row2, scale);
            DrawColRow(list, 2, canvas, row3, scale);

            skPath = skPath.Op(row1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3, SkiaSharp.SKPathOp.Difference);
            row1.Dispose();
            row2.Dispose();
            row3.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Three full-height columns, each (imgw - 4 * border) / 3 wide, chained left to right from
        /// the previous column's right edge.
        /// </summary>
        private void DrawLayout08(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 4f) / 3f;
            var h = (imgh - border * 2f);

            SkiaSharp.SKPath col1 = new();
            col1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath col2 = new();
            col2.AddRect(SkiaSharp.SKRect.Create(col1.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath col3 = new();
            col3.AddRect(SkiaSharp.SKRect.Create(col2.Bounds.Right + border, border, w, h));

            DrawColRow(list, 0, canvas, col1, scale);
            DrawColRow(list, 1, canvas, col2, scale);
            DrawColRow(list, 2, canvas, col3, scale);

            skPath = skPath.Op(col1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(col2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(col3, SkiaSharp.SKPathOp.Difference);
            col1.Dispose();
            col2.Dispose();
            col3.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Four cells on a three-unit grid. The top row has a one-unit cell 0 then a two-unit cell
        /// 1; the bottom row has a two-unit cell 2 then a one-unit cell 3. Each row has only three
        /// border gaps, so w is (imgw - 3 * border) / 3, and border + w + border + 2w + border adds
        /// up to imgw.
        /// </summary>
        private void DrawLayout09(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 3f) / 3f;
            var h1 = (imgh - border * 3f) / 2f;
            var h2 = h1;

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h1));
            SkiaSharp.SKPath row1_2 = new();
            row1_2.AddRect(SkiaSharp.SKRect.Create(border + w + border, border, w * 2, h1));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border, border + h1 + border, w * 2, h2));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(border * 2 + w * 2, border + h1 + border, w, h2));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row1_2, scale);
            DrawColRow(list, 2, canvas, row2_1, scale);
            DrawColRow(list, 3, canvas, row2_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row1_2.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Four full-width rows, each (imgh - 5 * border) / 4 high, each starting border pixels
        /// below the previous row's bottom.
        /// </summary>
        private void DrawLayout10(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 2f);
            var h = (imgh - border * 5f) / 4f;

            SkiaSharp.SKPath row1 = new();
            row1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row2 = new();
            row2.AddRect(SkiaSharp.SKRect.Create(border, row1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row3 = new();
            row3.AddRect(SkiaSharp.SKRect.Create(border, row2.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row4 = new();
            row4.AddRect(SkiaSharp.SKRect.Create(border, row3.Bounds.Bottom + border, w, h));

            DrawColRow(list, 0, canvas, row1, scale);
            DrawColRow(list, 1, canvas, row2, scale);
            DrawColRow(list, 2, canvas, row3, scale);
            DrawColRow(list, 3, canvas, row4, scale);

            skPath = skPath.Op(row1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row4, SkiaSharp.SKPathOp.Difference);
            row1.Dispose();
            row2.Dispose();
            row3.Dispose();
            row4.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Four full-height columns, each (imgw - 5 * border) / 4 wide, chained from the previous
        /// column's right edge; the paths are named row1 to row4 but lie side by side.
        /// </summary>
        private void DrawLayout11(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 5f) / 4f;
            var h = (imgh - border * 2f);

            SkiaSharp.SKPath row1 = new();
            row1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row2 = new();
            row2.AddRect(SkiaSharp.SKRect.Create(row1.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath row3 = new();
            row3.AddRect(SkiaSharp.SKRect.Create(row2.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath row4 = new();
            row4.AddRect(SkiaSharp.SKRect.Create(row3.Bounds.Right + border, border, w, h));

            DrawColRow(list, 0, canvas, row1, scale);
            DrawColRow(list, 1, canvas, row2, scale);
            DrawColRow(list, 2, canvas, row3, scale);
            DrawColRow(list, 3, canvas, row4, scale);

            skPath = skPath.Op(row1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row4, SkiaSharp.SKPathOp.Difference);
            row1.Dispose();
            row2.Dispose();
            row3.Dispose();
            row4.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Two columns by three rows, filled row by row: cells 0 and 1 on top, 2 and 3 in the
        /// middle, 4 and 5 at the bottom. Right-column cells take cell 1's left edge and their
        /// row's top, so the rows stay aligned.
        /// </summary>
        private void DrawLayout12(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 3f) / 2f;
            var h = (imgh - border * 4f) / 3f;

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row1_2 = new();
            row1_2.AddRect(SkiaSharp.SKRect.Create(row1_1.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border, row1_1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Left, row2_1.Bounds.Top, w, h));
            SkiaSharp.SKPath row3_1 = new();
            row3_1.AddRect(SkiaSharp.SKRect.Create(border, row2_1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row3_2 = new();
            row3_2.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Left, row3_1.Bounds.Top, w, h));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row1_2, scale);
            DrawColRow(list, 2, canvas, row2_1, scale);
            DrawColRow(list, 3, canvas, row2_2, scale);
            DrawColRow(list, 4, canvas, row3_1, scale);
            DrawColRow(list, 5, canvas, row3_2, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3_2, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row1_2.Dispose();
            row2_1.Dispose();
            row2_2.Dispose();
            row3_1.Dispose();
            row3_2.Dispose();

            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }

        /// <summary>
        /// Three by three grid in reading order, cells 0 to 8. Width and height each leave four
        /// border gaps: imgw 300 and border 6 give cells 92 wide at x 6, 104 and 202.
        /// </summary>
        private void DrawLayout13(List<FramePar> list, int imgw, int imgh, int border, SkiaSharp.SKColor color, float scale, string saveFrameImge) {
            SkiaSharp.SKPaint skPaint = new() { Color = color, IsStroke = false };
            SkiaSharp.SKPath skPath = new();
            skPath.AddRect(SkiaSharp.SKRect.Create(0, 0, imgw, imgh));

            using SkiaSharp.SKBitmap bitmap = new(imgw, imgh);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var w = (imgw - border * 4f) / 3f;
            var h = (imgh - border * 4f) / 3f;

            SkiaSharp.SKPath row1_1 = new();
            row1_1.AddRect(SkiaSharp.SKRect.Create(border, border, w, h));
            SkiaSharp.SKPath row1_2 = new();
            row1_2.AddRect(SkiaSharp.SKRect.Create(row1_1.Bounds.Right + border, border, w, h));
            SkiaSharp.SKPath row1_3 = new();
            row1_3.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Right + border, border, w, h));

            SkiaSharp.SKPath row2_1 = new();
            row2_1.AddRect(SkiaSharp.SKRect.Create(border, row1_1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row2_2 = new();
            row2_2.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Left, row2_1.Bounds.Top, w, h));
            SkiaSharp.SKPath row2_3 = new();
            row2_3.AddRect(SkiaSharp.SKRect.Create(row1_3.Bounds.Left, row2_1.Bounds.Top, w, h));

            SkiaSharp.SKPath row3_1 = new();
            row3_1.AddRect(SkiaSharp.SKRect.Create(border, row2_1.Bounds.Bottom + border, w, h));
            SkiaSharp.SKPath row3_2 = new();
            row3_2.AddRect(SkiaSharp.SKRect.Create(row1_2.Bounds.Left, row3_1.Bounds.Top, w, h));
            SkiaSharp.SKPath row3_3 = new();
            row3_3.AddRect(SkiaSharp.SKRect.Create(row1_3.Bounds.Left, row3_1.Bounds.Top, w, h));

            DrawColRow(list, 0, canvas, row1_1, scale);
            DrawColRow(list, 1, canvas, row1_2, scale);
            DrawColRow(list, 2, canvas, row1_3, scale);

            DrawColRow(list, 3, canvas, row2_1, scale);
            DrawColRow(list, 4, canvas, row2_2, scale);
            DrawColRow(list, 5, canvas, row2_3, scale);

            DrawColRow(list, 6, canvas, row3_1, scale);
            DrawColRow(list, 7, canvas, row3_2, scale);
            DrawColRow(list, 8, canvas, row3_3, scale);

            skPath = skPath.Op(row1_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row1_3, SkiaSharp.SKPathOp.Difference);

            skPath = skPath.Op(row2_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row2_3, SkiaSharp.SKPathOp.Difference);

            skPath = skPath.Op(row3_1, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3_2, SkiaSharp.SKPathOp.Difference);
            skPath = skPath.Op(row3_3, SkiaSharp.SKPathOp.Difference);
            row1_1.Dispose();
            row1_2.Dispose();
            row1_3.Dispose();

            row2_1.Dispose();
            row2_2.Dispose();
            row2_3.Dispose();
            row3_1.Dispose();
            row3_2.Dispose();
            row3_3.Dispose();

            // All nine cell rectangles were cut from skPath before this single fill, so the whole
            // border grid is painted in one call.
            canvas.DrawPath(skPath, skPaint);
            skPath.Dispose();

            using System.IO.FileStream fileStream = new(saveFrameImge, IO.FileMode.Create);
            bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80).SaveTo(fileStream);
        }
    }
}
