/*
 * Command-line driver that loads an image, applies optional quantizer settings from positional
 * arguments, and writes two BMP files: the colour-reduced image and its alpha mask. Each optional
 * argument needs every one before it, so giving the dither flag means also giving a depth and a
 * palette.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ColorManager {
  /// <summary>
  /// Example: Example.exe INPUT OUTPUT MASK [DEPTH] [PALETTE] [DITHER] [THRESHOLD]
  /// </summary>
  public class Program {
    public static int Main(string[] args) {
      if (args.Length < 3) {
        Console.Error.WriteLine("usage: Example.exe INPUT OUTPUT MASK [DEPTH] [PALETTE] [DITHER] [THRESHOLD]");
        return 1;
      }

      ColorQuantizer quantizer = new ColorQuantizer();
      // Enum.Parse accepts a member name such as DEPTH_4BIT or its number, so "4" also selects
      // DEPTH_4BIT; a malformed value throws instead of keeping the default.
      if (args.Length > 3) quantizer.Depth = (EDepth)Enum.Parse(typeof(EDepth), args[3]);
      if (args.Length > 4) quantizer.PalleteType = (EPalleteType)Enum.Parse(typeof(EPalleteType), args[4]);
      if (args.Length > 5) quantizer.ErrorDiffusion = bool.Parse(args[5]);
      if (args.Length > 6) quantizer.TransparentThreshold = byte.Parse(args[6]);

      // The input is drawn onto a 32-bit ARGB bitmap, the source format that ColorQuantizer documents.
      Bitmap srcBitmap;
      using (Image input = Image.FromFile(args[0])) {
        srcBitmap = new Bitmap(input.Width, input.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(srcBitmap)) {
          g.DrawImage(input, 0, 0, input.Width, input.Height);
        }
      }

      Bitmap dstBitmap, maskBitmap;
      quantizer.ReduceColor(srcBitmap, out dstBitmap);
      dstBitmap.Save(args[1], ImageFormat.Bmp);
      // The mask is taken from srcBitmap, so it follows the input's alpha rather than the reduced
      // image.
      quantizer.GetAlphaMask(srcBitmap, out maskBitmap);
      maskBitmap.Save(args[2], ImageFormat.Bmp);
      Console.WriteLine("{0}: {1}, {2}: {3}", args[1], dstBitmap.PixelFormat, args[2], maskBitmap.PixelFormat);
      return 0;
    }
  }
}
