/*
 * Renders a dark rounded square with a white polygon logo at six sizes, encodes each as PNG in
 * memory, and packs them all into one .ico file. The drawing loop fills pngBytesArray at the same
 * index as sizes. The writer pairs each directory entry with its payload by that index. The output
 * path is the first command-line argument, or a default file name in the working directory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

class GenerateIcon {
    static void Main(string[] args) {
        string outputPath = args.Length > 0 ? args[0] : "nomsod.ico";
        Console.WriteLine("🎨 Generating NomSod Squarish Cat .ico at: " + outputPath);

        // The order here fixes the order of both the directory entries and the payloads in the
        // file.
        int[] sizes = { 256, 128, 64, 48, 32, 16 };
        byte[][] pngBytesArray = new byte[sizes.Length][];

        for (int i = 0; i < sizes.Length; i++) {
            int s = sizes[i];
            using (Bitmap bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                    // Transparent background
                    g.Clear(Color.Transparent);

                    // Draw Dark Rounded Square Background
                    float pad = s * 0.04f;
                    // Padding is 4% and corner radius 22% of the side. At s=128 that gives pad
                    // 5.12 and r 28.16, so each corner arc sits in a 56.32-unit box inset by pad.
                    float r = s * 0.22f;
                    using (GraphicsPath path = new GraphicsPath()) {
                        // The arcs run clockwise from top-left (180°), top-right (270°),
                        // bottom-right (0°) to bottom-left (90°). The path joins consecutive arcs
                        // with straight edges, and CloseFigure adds the final left edge.
                        path.AddArc(pad, pad, r * 2, r * 2, 180, 90);
                        path.AddArc(s - pad - r * 2, pad, r * 2, r * 2, 270, 90);
                        path.AddArc(s - pad - r * 2, s - pad - r * 2, r * 2, r * 2, 0, 90);
                        path.AddArc(pad, s - pad - r * 2, r * 2, r * 2, 90, 90);
                        path.CloseFigure();
                        // Alpha 240 leaves the background slightly translucent.
                        using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(240, 15, 23, 42))) {
                            g.FillPath(bgBrush, path);
                        }
                    }

                    // Draw White Squarish Cat Logo
                    float scale = s / 128f;
                    // The outline is drawn on a 128-unit grid and scaled to s. At s=16 the scale
                    // is 0.125, so (102,74) maps to (12.75,9.25).
                    PointF[] points = new PointF[] {
                        new PointF(26f * scale, 28f * scale),
                        new PointF(33f * scale, 28f * scale),
                        new PointF(50f * scale, 45f * scale),
                        new PointF(78f * scale, 45f * scale),
                        new PointF(95f * scale, 28f * scale),
                        new PointF(102f * scale, 28f * scale),
                        new PointF(102f * scale, 74f * scale),
                        new PointF(116f * scale, 71f * scale),
                        new PointF(118f * scale, 76f * scale),
                        new PointF(102f * scale, 85f * scale),
                        new PointF(102f * scale, 88f * scale),
                        new PointF(116f * scale, 93f * scale),
                        new PointF(114f * scale, 98f * scale),
                        new PointF(102f * scale, 96f * scale),
                        new PointF(102f * scale, 98f * scale),
                        new PointF(80f * scale, 118f * scale),
                        new PointF(48f * scale, 118f * scale),
                        new PointF(26f * scale, 98f * scale),
                        new PointF(26f * scale, 96f * scale),
                        new PointF(14f * scale, 98f * scale),
                        new PointF(12f * scale, 93f * scale),
                        new PointF(26f * scale, 88f * scale),
                        new PointF(26f * scale, 85f * scale),
                        new PointF(10f * scale, 76f * scale),
                        new PointF(12f * scale, 71f * scale),
                        new PointF(26f * scale, 74f * scale)
                    };

                    using (SolidBrush logoBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255))) {
                        g.FillPolygon(logoBrush, points);
                    }

                    using (MemoryStream ms = new MemoryStream()) {
                        // Each frame is stored as a complete PNG stream, which ICO entries may
                        // hold directly.
                        bmp.Save(ms, ImageFormat.Png);
                        pngBytesArray[i] = ms.ToArray();
                    }
                }
            }
        }

        using (FileStream fs = new FileStream(outputPath, FileMode.Create))
        using (BinaryWriter writer = new BinaryWriter(fs)) {
            // ICONDIR
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)sizes.Length);

            // The header takes 6 bytes plus 16 per entry. With six sizes, the first payload starts
            // at byte 102.
            int offset = 6 + 16 * sizes.Length;

            // ICONDIRENTRY
            for (int i = 0; i < sizes.Length; i++) {
                int s = sizes[i];
                // Width and height are one byte each, so 256 is stored as 0.
                writer.Write((byte)(s >= 256 ? 0 : s));
                writer.Write((byte)(s >= 256 ? 0 : s));
                // A colour count of 0 means no palette, followed by a reserved byte.
                writer.Write((byte)0);
                writer.Write((byte)0);
                // One colour plane at 32 bits per pixel.
                writer.Write((short)1);
                writer.Write((short)32);
                // The payload length comes first, then its absolute offset. The running offset
                // assumes the payloads are written below in this same order.
                writer.Write(pngBytesArray[i].Length);
                writer.Write(offset);
                offset += pngBytesArray[i].Length;
            }

            // PNG Payloads
            for (int i = 0; i < sizes.Length; i++) {
                // The payloads are written back to back, so each one lands at the offset recorded
                // for it.
                writer.Write(pngBytesArray[i]);
            }
        }
        Console.WriteLine("✅ Icon successfully written: " + outputPath);
    }
}
