/*
 * xUnit tests that drive ColorQuantizer through its public settings, ReduceColor and GetAlphaMask,
 * then inspect the output bitmaps directly. Sources are built pixel by pixel with MakeBitmap.
 * Indexed results are read back through IndexAt, which decodes the packed rows. Palettes are
 * compared against the quantizer's own tables, which the nested Tables subclass exposes. The cases
 * cover full-colour passthrough, each palette choice, sub-byte packing at row ends, dithering, the
 * transparency threshold, the bottom-up mask and null input.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace ColorManager {
  public class ColorQuantizerTest {
    #region helper
    /// <summary>
    /// Reads the fixed tables, so that an output palette can be compared with them.
    /// </summary>
    private class Tables : ColorQuantizer {
      /// <summary>
      /// Deriving from ColorQuantizer exposes its palette fields to the tests; CUSTOM falls to the
      /// web-safe table, so callers pass only the three fixed types.
      /// </summary>
      public static byte[,] Of(EPalleteType type) {
        switch (type) {
          case EPalleteType.SYS_WIN:       return pal_8bit_Sys_Win;
          case EPalleteType.SYS_WIN_PAINT: return pal_8bit_Sys_Win_Paint;
          default:                         return pal_8bit_WebSafe;
        }
      }

      public static byte[,] FourBit {
        get { return pal_4bit_Windows; }
      }
    }

    private static Bitmap MakeBitmap(int width, int height, Func<int, int, Color> color, PixelFormat format = PixelFormat.Format32bppArgb) {
      Bitmap bitmap = new Bitmap(width, height, format);
      for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
          bitmap.SetPixel(x, y, color(x, y));
        }
      }
      return bitmap;
    }

    /// <summary>
    /// Palette index of an indexed bitmap's pixel, read from its packed rows.
    /// </summary>
    private static int IndexAt(Bitmap bitmap, int x, int y) {
      // Works for 1-, 4- and 8-bit formats, where the leftmost pixel sits in a byte's high bits:
      // for 4-bit, x=1 reads byte 0 shifted by 8-4-4=0, the low nibble, and x=0 shifts by 4 for
      // the high one; for 1-bit, x=9 reads byte 1 shifted by 6.
      int bits = Image.GetPixelFormatSize(bitmap.PixelFormat);
      BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
      // Rows are spaced by Stride, which GDI+ pads to a multiple of four bytes, so width times
      // bits would land on the wrong row.
      byte packed = Marshal.ReadByte(data.Scan0, x * bits / 8 + data.Stride * y);
      bitmap.UnlockBits(data);
      return (packed >> (8 - bits - x * bits % 8)) & ((1 << bits) - 1);
    }

    private static void AssertTable(byte[,] table, Bitmap dst) {
      // Each table row is read as {unused, red, green, blue}, and entries must match it as opaque
      // colours; past the last row they must hold the grey whose level is the row count, e.g.
      // (3,3,3) from entry 3 on for a 3-row table.
      Color[] entries = dst.Palette.Entries;
      int rows = table.GetLength(0);
      for (int i = 0; i < rows; i++) {
        Assert.Equal(Color.FromArgb(table[i, 1], table[i, 2], table[i, 3]).ToArgb(), entries[i].ToArgb());
      }
      for (int i = rows; i < entries.Length; i++) {
        Assert.Equal(Color.FromArgb(rows, rows, rows).ToArgb(), entries[i].ToArgb());
      }
    }
    #endregion

    [Fact]
    public void FullColourDepthsKeepThePixels() {
      Bitmap src = MakeBitmap(3, 2, (x, y) => Color.FromArgb(255, x * 50, y * 100, 7));
      ColorQuantizer quantizer = new ColorQuantizer();
      Bitmap dst;

      quantizer.Depth = EDepth.DEPTH_32BIT;
      Assert.True(quantizer.ReduceColor(src, out dst));
      // A new bitmap is expected even when the depth matches the source's.
      Assert.NotSame(src, dst);
      Assert.Equal(PixelFormat.Format32bppArgb, dst.PixelFormat);
      // Pixel (2,1) was built as (2*50, 1*100, 7), so this shows the colour passes through
      // unchanged.
      Assert.Equal(Color.FromArgb(255, 100, 100, 7).ToArgb(), dst.GetPixel(2, 1).ToArgb());

      quantizer.Depth = EDepth.DEPTH_24BIT;
      Assert.True(quantizer.ReduceColor(src, out dst));
      Assert.Equal(PixelFormat.Format24bppRgb, dst.PixelFormat);
      // 24-bit has no alpha and GetPixel reports its pixels as opaque, so the same ARGB value
      // matches.
      Assert.Equal(Color.FromArgb(255, 100, 100, 7).ToArgb(), dst.GetPixel(2, 1).ToArgb());
    }

    [Theory]
    [InlineData(EPalleteType.SYS_WIN)]
    [InlineData(EPalleteType.SYS_WIN_PAINT)]
    [InlineData(EPalleteType.WEB_SAFE)]
    public void EightBitTakesTheChosenTable(EPalleteType type) {
      byte[,] table = Tables.Of(type);
      // One pixel for each row of the table, in that row's colour.
      Bitmap src = MakeBitmap(table.GetLength(0), 1, (x, y) => Color.FromArgb(table[x, 1], table[x, 2], table[x, 3]));
      ColorQuantizer quantizer = new ColorQuantizer();
      quantizer.PalleteType = type;
      quantizer.ErrorDiffusion = false;
      Bitmap dst;

      // Depth is left at its default, which this test expects to give 8-bit indexed output.
      Assert.True(quantizer.ReduceColor(src, out dst));
      Assert.Equal(PixelFormat.Format8bppIndexed, dst.PixelFormat);
      AssertTable(table, dst);
      for (int x = 0; x < src.Width; x++) {
        // Compared through the palette rather than by index, so a table that repeats a colour
        // still passes.
        Assert.Equal(src.GetPixel(x, 0).ToArgb(), dst.Palette.Entries[IndexAt(dst, x, 0)].ToArgb());
      }
      // Both Windows tables hold light grey in row 7.
      if (type != EPalleteType.WEB_SAFE) {
        Assert.Equal(Color.FromArgb(192, 192, 192).ToArgb(), dst.Palette.Entries[7].ToArgb());
      }
    }

    [Fact]
    public void EightBitCustomTableTakesTheNearestRow() {
      byte[,] table = new byte[,] { {0, 0, 0, 0}, {0, 250, 10, 10}, {0, 10, 10, 250} };
      // The last colour is 240 away from both rows 1 and 2, and the lower index wins the tie.
      Color[] colors = { Color.FromArgb(20, 20, 20), Color.FromArgb(200, 60, 40), Color.FromArgb(0, 90, 200), Color.FromArgb(130, 10, 130) };
      Bitmap src = MakeBitmap(colors.Length, 1, (x, y) => colors[x]);
      ColorQuantizer quantizer = new ColorQuantizer();
      quantizer.PalleteType = EPalleteType.CUSTOM;
      quantizer.CustomPallete = table;
      quantizer.ErrorDiffusion = false;
      Bitmap dst;

      Assert.True(quantizer.ReduceColor(src, out dst));
      AssertTable(table, dst);
      // Summing channel differences, (20,20,20) is 60 from black, (200,60,40) is 130 from row 1
      // and (0,90,200) is 140 from row 2.
      Assert.Equal(new[] { 0, 1, 2, 1 }, new[] { IndexAt(dst, 0, 0), IndexAt(dst, 1, 0), IndexAt(dst, 2, 0), IndexAt(dst, 3, 0) });

      // A 24-bit source is read as 32-bit ARGB and gives the same indices.
      Assert.True(quantizer.ReduceColor(MakeBitmap(colors.Length, 1, (x, y) => colors[x], PixelFormat.Format24bppRgb), out dst));
      Assert.Equal(new[] { 0, 1, 2, 1 }, new[] { IndexAt(dst, 0, 0), IndexAt(dst, 1, 0), IndexAt(dst, 2, 0), IndexAt(dst, 3, 0) });
    }

    [Fact]
    public void FourAndOneBitPackPixelsIntoPartBytes() {
      // Red, blue and white are rows 9, 12 and 15 of the 4-bit table. A width of 3 leaves half of
      // each row's second byte, and a width of 10 six bits of each 1-bit row's second byte.
      Color[] colors = { Color.Red, Color.Blue, Color.White };
      int[] indices = { 9, 12, 15 };
      ColorQuantizer quantizer = new ColorQuantizer();
      quantizer.ErrorDiffusion = false;
      Bitmap dst;

      quantizer.Depth = EDepth.DEPTH_4BIT;
      // (x+y)%3 shifts the pattern by one per row, so row 1 reads blue, white, red and each colour
      // sits at a different nibble position on the two rows.
      Assert.True(quantizer.ReduceColor(MakeBitmap(3, 2, (x, y) => colors[(x + y) % 3]), out dst));
      Assert.Equal(PixelFormat.Format4bppIndexed, dst.PixelFormat);
      AssertTable(Tables.FourBit, dst);
      for (int y = 0; y < 2; y++) {
        for (int x = 0; x < 3; x++) {
          Assert.Equal(indices[(x + y) % 3], IndexAt(dst, x, y));
        }
      }

      quantizer.Depth = EDepth.DEPTH_1BIT;
      // White falls at x=0,3,6,9 on row 0 and x=1,4,7 on row 1, so pixel 9 checks the partly used
      // second byte.
      Func<int, int, bool> white = (x, y) => x % 3 == y;
      Assert.True(quantizer.ReduceColor(MakeBitmap(10, 2, (x, y) => white(x, y) ? Color.White : Color.Black), out dst));
      Assert.Equal(PixelFormat.Format1bppIndexed, dst.PixelFormat);
      Assert.Equal(Color.White.ToArgb(), dst.Palette.Entries[1].ToArgb());
      for (int y = 0; y < 2; y++) {
        for (int x = 0; x < 10; x++) {
          Assert.Equal(white(x, y) ? 1 : 0, IndexAt(dst, x, y));
        }
      }
    }

    [Fact]
    public void ErrorDiffusionMixesAFlatGrey() {
      Bitmap src = MakeBitmap(8, 8, (x, y) => Color.FromArgb(128, 128, 128));
      ColorQuantizer quantizer = new ColorQuantizer();
      // ErrorDiffusion is left at its default, which this test expects to be on.
      quantizer.Depth = EDepth.DEPTH_1BIT;
      Bitmap dst;

      Assert.True(quantizer.ReduceColor(src, out dst));
      int white = 0;
      for (int y = 0; y < 8; y++) {
        for (int x = 0; x < 8; x++) {
          white += IndexAt(dst, x, y);
        }
      }
      // Grey 128 sits about midway, so roughly half of the 64 pixels should turn white; the range
      // allows 24 to 40.
      Assert.InRange(white, 24, 40);

      // Without diffusion every pixel takes white, which is 381 away against black's 384.
      quantizer.ErrorDiffusion = false;
      Assert.True(quantizer.ReduceColor(src, out dst));
      for (int y = 0; y < 8; y++) {
        for (int x = 0; x < 8; x++) {
          Assert.Equal(1, IndexAt(dst, x, y));
        }
      }
    }

    [Fact]
    public void PixelsBelowTheThresholdTakeIndexZero() {
      int[] alphas = { 127, 128, 0 };
      // Every pixel is white, so any index 0 comes from transparency rather than colour.
      Bitmap src = MakeBitmap(3, 1, (x, y) => Color.FromArgb(alphas[x], 255, 255, 255));
      ColorQuantizer quantizer = new ColorQuantizer();
      quantizer.Depth = EDepth.DEPTH_1BIT;
      quantizer.ErrorDiffusion = false;
      Bitmap dst;

      Assert.True(quantizer.ReduceColor(src, out dst));
      // Alpha 127 falls below the default threshold and 128 does not, so index 0 is forced even
      // for a white pixel that would otherwise take 1.
      Assert.Equal(new[] { 0, 1, 0 }, new[] { IndexAt(dst, 0, 0), IndexAt(dst, 1, 0), IndexAt(dst, 2, 0) });

      // A threshold of 0 makes every pixel opaque.
      quantizer.TransparentThreshold = 0;
      Assert.True(quantizer.ReduceColor(src, out dst));
      Assert.Equal(new[] { 1, 1, 1 }, new[] { IndexAt(dst, 0, 0), IndexAt(dst, 1, 0), IndexAt(dst, 2, 0) });
    }

    [Fact]
    public void AlphaMaskMarksTransparentPixelsBottomUp() {
      // The bottom source row is transparent but for x=0, whose alpha 128 is not below the
      // threshold. A width of 9 leaves seven bits of each mask row's second byte.
      Bitmap src = MakeBitmap(9, 2, (x, y) => Color.FromArgb(y == 0 ? 255 : x == 0 ? 128 : 127, 0, 0, 0));
      ColorQuantizer quantizer = new ColorQuantizer();
      Bitmap mask;

      // Mask rows are read in memory order, so mask row 0 holds source row 1; a set bit marks a
      // transparent pixel.
      Assert.True(quantizer.GetAlphaMask(src, out mask));
      Assert.Equal(PixelFormat.Format1bppIndexed, mask.PixelFormat);
      for (int x = 0; x < 9; x++) {
        Assert.Equal(x == 0 ? 0 : 1, IndexAt(mask, x, 0));
        Assert.Equal(0, IndexAt(mask, x, 1));
      }
    }

    [Fact]
    public void NullSourceFails() {
      ColorQuantizer quantizer = new ColorQuantizer();
      Bitmap dst;

      // Both methods report failure with false and leave the out bitmap null instead of throwing.
      Assert.False(quantizer.ReduceColor(null, out dst));
      Assert.Null(dst);
      Assert.False(quantizer.GetAlphaMask(null, out dst));
      Assert.Null(dst);
    }
  }
}
