/*
 * Converts a bitmap to a chosen colour depth and builds one-bit transparency masks from the alpha
 * channel. ReduceColor copies or redraws the image for 32, 24 and 16 bits. For indexed depths it
 * first selects a palette table and a packed-pixel writer into shared static state. It then maps
 * each pixel to the nearest palette entry, optionally spreading the rounding error to unvisited
 * neighbours, and finally copies the table into the output bitmap's palette. GetAlphaMask
 * thresholds alpha into a vertically flipped 1bpp image using the same bit-packing writer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ColorManager {
  /// <summary>
  /// 色深制御クラス
  /// 減色、色深変換、誤差拡散ディザをサポートする
  /// </summary>
  public class ColorQuantizer {
    #region member
    /// <summary>
    /// Chooses both the output PixelFormat and, for indexed output, which palette table and pixel
    /// writer are used.
    /// </summary>
    protected EDepth depth;
    /// <summary>
    /// Only consulted when depth is DEPTH_8BIT; the 4-bit and 1-bit depths always use their fixed
    /// tables.
    /// </summary>
    protected EPalleteType palleteType;
    /// <summary>
    /// Must use the same [n, 4] layout as the built-in tables (column 0 unused, then R, G, B). The
    /// row count becomes the number of candidate colours.
    /// </summary>
    protected byte[,] customPallete;
    /// <summary>
    /// When true, toIndexColor feeds each pixel's quantisation error into its right and lower
    /// neighbours before they are read.
    /// </summary>
    protected bool errorDiffusion;
    /// <summary>
    /// Pixels whose alpha is strictly below this value are treated as transparent, both for index 0
    /// in ArgbColorToIndex and for mask index 1 in ToAlphaMask.
    /// </summary>
    protected byte transparentThreshold;
    #endregion

    #region Property
    public EDepth Depth {
      get { return depth; }
      set { depth = value; }
    }

    public EPalleteType PalleteType {
      get { return palleteType; }
      set { palleteType = value; }
    }

    /// <summary>
    /// Returns and stores the array reference itself, so later edits to its elements affect the
    /// next 8-bit CUSTOM reduction.
    /// </summary>
    public byte[,] CustomPallete {
      get { return customPallete; }
      set { customPallete = value; }
    }

    public bool ErrorDiffusion {
      get { return errorDiffusion; }
      set { errorDiffusion = value; }
    }

    public byte TransparentThreshold {
      get { return transparentThreshold; }
      set { transparentThreshold = value; }
    }
    #endregion

    #region palette
    // [n = 0, 1, .. 255][0]:Reserved  [1]:R  [2]:G  [3]:B
    protected static byte[,] pal_8bit_Sys_Win = new byte[,] {
      {0, 0, 0, 0}, {0, 128, 0, 0}, {0, 0, 128, 0}, {0, 128, 128, 0}, {0, 0, 0, 128}, {0, 128, 0, 128}, {0, 0, 128, 128}, {0, 192, 192, 192}, {0, 192, 220, 192}, {0, 166, 202, 240}, {0, 42, 63, 170}, {0, 42, 63, 255}, {0, 42, 95, 0}, {0, 42, 95, 85}, {0, 42, 95, 170}, {0, 42, 95, 255}, {0, 42, 127, 0}, {0, 42, 127, 85}, {0, 42, 127, 170}, {0, 42, 127, 255}, {0, 42, 159, 0}, {0, 42, 159, 85}, {0, 42, 159, 170}, {0, 42, 159, 255}, {0, 42, 191, 0}, {0, 42, 191, 85}, {0, 42, 191, 170}, {0, 42, 191, 255}, {0, 42, 223, 0}, {0, 42, 223, 85}, {0, 42, 223, 170}, {0, 42, 223, 255}, {0, 42, 255, 0}, {0, 42, 255, 85}, {0, 42, 255, 170}, {0, 42, 255, 255}, {0, 85, 0, 0}, {0, 85, 0, 85}, {0, 85, 0, 170}, {0, 85, 0, 255}, {0, 85, 31, 0}, {0, 85, 31, 85}, {0, 85, 31, 170}, {0, 85, 31, 255}, {0, 85, 63, 0}, {0, 85, 63, 85}, {0, 85, 63, 170}, {0, 85, 63, 255}, {0, 85, 95, 0}, {0, 85, 95, 85}, {0, 85, 95, 170}, {0, 85, 95, 255}, {0, 85, 127, 0}, {0, 85, 127, 85}, {0, 85, 127, 170}, {0, 85, 127, 255}, {0, 85, 159, 0}, {0, 85, 159, 85}, {0, 85, 159, 170}, {0, 85, 159, 255}, {0, 85, 191, 0}, {0, 85, 191, 85}, {0, 85, 191, 170}, {0, 85, 191, 255}, {0, 85, 223, 0}, {0, 85, 223, 85}, {0, 85, 223, 170}, {0, 85, 223, 255}, {0, 85, 255, 0}, {0, 85, 255, 85}, {0, 85, 255, 170}, {0, 85, 255, 255}, {0, 127, 0, 0}, {0, 127, 0, 85}, {0, 127, 0, 170}, {0, 127, 0, 255}, {0, 127, 31, 0}, {0, 127, 31, 85}, {0, 127, 31, 170}, {0, 127, 31, 255}, {0, 127, 63, 0}, {0, 127, 63, 85}, {0, 127, 63, 170}, {0, 127, 63, 255}, {0, 127, 95, 0}, {0, 127, 95, 85}, {0, 127, 95, 170}, {0, 127, 95, 255}, {0, 127, 127, 0}, {0, 127, 127, 85}, {0, 127, 127, 170}, {0, 127, 127, 255}, {0, 127, 159, 0}, {0, 127, 159, 85}, {0, 127, 159, 170}, {0, 127, 159, 255}, {0, 127, 191, 0}, {0, 127, 191, 85}, {0, 127, 191, 170}, {0, 127, 191, 255}, {0, 127, 223, 0}, {0, 127, 223, 85}, {0, 127, 223, 170}, {0, 127, 223, 255}, {0, 127, 255, 0}, {0, 127, 255, 85}, {0, 127, 255, 170}, {0, 127, 255, 255}, {0, 170, 0, 0}, {0, 170, 0, 85}, {0, 170, 0, 170}, {0, 170, 0, 255}, {0, 170, 31, 0}, {0, 170, 31, 85}, {0, 170, 31, 170}, {0, 170, 31, 255}, {0, 170, 63, 0}, {0, 170, 63, 85}, {0, 170, 63, 170}, {0, 170, 63, 255}, {0, 170, 95, 0}, {0, 170, 95, 85}, {0, 170, 95, 170}, {0, 170, 95, 255}, {0, 170, 127, 0}, {0, 170, 127, 85}, {0, 170, 127, 170}, {0, 170, 127, 255}, {0, 170, 159, 0}, {0, 170, 159, 85}, {0, 170, 159, 170}, {0, 170, 159, 255}, {0, 170, 191, 0}, {0, 170, 191, 85}, {0, 170, 191, 170}, {0, 170, 191, 255}, {0, 170, 223, 0}, {0, 170, 223, 85}, {0, 170, 223, 170}, {0, 170, 223, 255}, {0, 170, 255, 0}, {0, 170, 255, 85}, {0, 170, 255, 170}, {0, 170, 255, 255}, {0, 212, 0, 0}, {0, 212, 0, 85}, {0, 212, 0, 170}, {0, 212, 0, 255}, {0, 212, 31, 0}, {0, 212, 31, 85}, {0, 212, 31, 170}, {0, 212, 31, 255}, {0, 212, 63, 0}, {0, 212, 63, 85}, {0, 212, 63, 170}, {0, 212, 63, 255}, {0, 212, 95, 0}, {0, 212, 95, 85}, {0, 212, 95, 170}, {0, 212, 95, 255}, {0, 212, 127, 0}, {0, 212, 127, 85}, {0, 212, 127, 170}, {0, 212, 127, 255}, {0, 212, 159, 0}, {0, 212, 159, 85}, {0, 212, 159, 170}, {0, 212, 159, 255}, {0, 212, 191, 0}, {0, 212, 191, 85}, {0, 212, 191, 170}, {0, 212, 191, 255}, {0, 212, 223, 0}, {0, 212, 223, 85}, {0, 212, 223, 170}, {0, 212, 223, 255}, {0, 212, 255, 0}, {0, 212, 255, 85}, {0, 212, 255, 170}, {0, 212, 255, 255}, {0, 255, 0, 85}, {0, 255, 0, 170}, {0, 255, 31, 0}, {0, 255, 31, 85}, {0, 255, 31, 170}, {0, 255, 31, 255}, {0, 255, 63, 0}, {0, 255, 63, 85}, {0, 255, 63, 170}, {0, 255, 63, 255}, {0, 255, 95, 0}, {0, 255, 95, 85}, {0, 255, 95, 170}, {0, 255, 95, 255}, {0, 255, 127, 0}, {0, 255, 127, 85}, {0, 255, 127, 170}, {0, 255, 127, 255}, {0, 255, 159, 0}, {0, 255, 159, 85}, {0, 255, 159, 170}, {0, 255, 159, 255}, {0, 255, 191, 0}, {0, 255, 191, 85}, {0, 255, 191, 170}, {0, 255, 191, 255}, {0, 255, 223, 0}, {0, 255, 223, 85}, {0, 255, 223, 170}, {0, 255, 223, 255}, {0, 255, 255, 85}, {0, 255, 255, 170}, {0, 204, 204, 255}, {0, 255, 204, 255}, {0, 51, 255, 255}, {0, 102, 255, 255}, {0, 153, 255, 255}, {0, 204, 255, 255}, {0, 0, 127, 0}, {0, 0, 127, 85}, {0, 0, 127, 170}, {0, 0, 127, 255}, {0, 0, 159, 0}, {0, 0, 159, 85}, {0, 0, 159, 170}, {0, 0, 159, 255}, {0, 0, 191, 0}, {0, 0, 191, 85}, {0, 0, 191, 170}, {0, 0, 191, 255}, {0, 0, 223, 0}, {0, 0, 223, 85}, {0, 0, 223, 170}, {0, 0, 223, 255}, {0, 0, 255, 85}, {0, 0, 255, 170}, {0, 42, 0, 0}, {0, 42, 0, 85}, {0, 42, 0, 170}, {0, 42, 0, 255}, {0, 42, 31, 0}, {0, 42, 31, 85}, {0, 42, 31, 170}, {0, 42, 31, 255}, {0, 42, 63, 0}, {0, 42, 63, 85}, {0, 255, 251, 240}, {0, 160, 160, 164}, {0, 128, 128, 128}, {0, 255, 0, 0}, {0, 0, 255, 0}, {0, 255, 255, 0}, {0, 0, 0, 255}, {0, 255, 0, 255}, {0, 0, 255, 255}, {0, 255, 255, 255}
    };

    protected static byte[,] pal_8bit_Sys_Win_Paint = new byte[,] {
      {0, 0, 0, 0}, {0, 128, 0, 0}, {0, 0, 128, 0}, {0, 128, 128, 0}, {0, 0, 0, 128}, {0, 128, 0, 128}, {0, 0, 128, 128}, {0, 192, 192, 192}, {0, 192, 220, 192}, {0, 166, 202, 240}, {0, 64, 32, 0}, {0, 96, 32, 0}, {0, 128, 32, 0}, {0, 160, 32, 0}, {0, 192, 32, 0}, {0, 224, 32, 0}, {0, 0, 64, 0}, {0, 32, 64, 0}, {0, 64, 64, 0}, {0, 96, 64, 0}, {0, 128, 64, 0}, {0, 160, 64, 0}, {0, 192, 64, 0}, {0, 224, 64, 0}, {0, 0, 96, 0}, {0, 32, 96, 0}, {0, 64, 96, 0}, {0, 96, 96, 0}, {0, 128, 96, 0}, {0, 160, 96, 0}, {0, 192, 96, 0}, {0, 224, 96, 0}, {0, 0, 128, 0}, {0, 32, 128, 0}, {0, 64, 128, 0}, {0, 96, 128, 0}, {0, 128, 128, 0}, {0, 160, 128, 0}, {0, 192, 128, 0}, {0, 224, 128, 0}, {0, 0, 160, 0}, {0, 32, 160, 0}, {0, 64, 160, 0}, {0, 96, 160, 0}, {0, 128, 160, 0}, {0, 160, 160, 0}, {0, 192, 160, 0}, {0, 224, 160, 0}, {0, 0, 192, 0}, {0, 32, 192, 0}, {0, 64, 192, 0}, {0, 96, 192, 0}, {0, 128, 192, 0}, {0, 160, 192, 0}, {0, 192, 192, 0}, {0, 224, 192, 0}, {0, 0, 224, 0}, {0, 32, 224, 0}, {0, 64, 224, 0}, {0, 96, 224, 0}, {0, 128, 224, 0}, {0, 160, 224, 0}, {0, 192, 224, 0}, {0, 224, 224, 0}, {0, 0, 0, 64}, {0, 32, 0, 64}, {0, 64, 0, 64}, {0, 96, 0, 64}, {0, 128, 0, 64}, {0, 160, 0, 64}, {0, 192, 0, 64}, {0, 224, 0, 64}, {0, 0, 32, 64}, {0, 32, 32, 64}, {0, 64, 32, 64}, {0, 96, 32, 64}, {0, 128, 32, 64}, {0, 160, 32, 64}, {0, 192, 32, 64}, {0, 224, 32, 64}, {0, 0, 64, 64}, {0, 32, 64, 64}, {0, 64, 64, 64}, {0, 96, 64, 64}, {0, 128, 64, 64}, {0, 160, 64, 64}, {0, 192, 64, 64}, {0, 224, 64, 64}, {0, 0, 96, 64}, {0, 32, 96, 64}, {0, 64, 96, 64}, {0, 96, 96, 64}, {0, 128, 96, 64}, {0, 160, 96, 64}, {0, 192, 96, 64}, {0, 224, 96, 64}, {0, 0, 128, 64}, {0, 32, 128, 64}, {0, 64, 128, 64}, {0, 96, 128, 64}, {0, 128, 128, 64}, {0, 160, 128, 64}, {0, 192, 128, 64}, {0, 224, 128, 64}, {0, 0, 160, 64}, {0, 32, 160, 64}, {0, 64, 160, 64}, {0, 96, 160, 64}, {0, 128, 160, 64}, {0, 160, 160, 64}, {0, 192, 160, 64}, {0, 224, 160, 64}, {0, 0, 192, 64}, {0, 32, 192, 64}, {0, 64, 192, 64}, {0, 96, 192, 64}, {0, 128, 192, 64}, {0, 160, 192, 64}, {0, 192, 192, 64}, {0, 224, 192, 64}, {0, 0, 224, 64}, {0, 32, 224, 64}, {0, 64, 224, 64}, {0, 96, 224, 64}, {0, 128, 224, 64}, {0, 160, 224, 64}, {0, 192, 224, 64}, {0, 224, 224, 64}, {0, 0, 0, 128}, {0, 32, 0, 128}, {0, 64, 0, 128}, {0, 96, 0, 128}, {0, 128, 0, 128}, {0, 160, 0, 128}, {0, 192, 0, 128}, {0, 224, 0, 128}, {0, 0, 32, 128}, {0, 32, 32, 128}, {0, 64, 32, 128}, {0, 96, 32, 128}, {0, 128, 32, 128}, {0, 160, 32, 128}, {0, 192, 32, 128}, {0, 224, 32, 128}, {0, 0, 64, 128}, {0, 32, 64, 128}, {0, 64, 64, 128}, {0, 96, 64, 128}, {0, 128, 64, 128}, {0, 160, 64, 128}, {0, 192, 64, 128}, {0, 224, 64, 128}, {0, 0, 96, 128}, {0, 32, 96, 128}, {0, 64, 96, 128}, {0, 96, 96, 128}, {0, 128, 96, 128}, {0, 160, 96, 128}, {0, 192, 96, 128}, {0, 224, 96, 128}, {0, 0, 128, 128}, {0, 32, 128, 128}, {0, 64, 128, 128}, {0, 96, 128, 128}, {0, 128, 128, 128}, {0, 160, 128, 128}, {0, 192, 128, 128}, {0, 224, 128, 128}, {0, 0, 160, 128}, {0, 32, 160, 128}, {0, 64, 160, 128}, {0, 96, 160, 128}, {0, 128, 160, 128}, {0, 160, 160, 128}, {0, 192, 160, 128}, {0, 224, 160, 128}, {0, 0, 192, 128}, {0, 32, 192, 128}, {0, 64, 192, 128}, {0, 96, 192, 128}, {0, 128, 192, 128}, {0, 160, 192, 128}, {0, 192, 192, 128}, {0, 224, 192, 128}, {0, 0, 224, 128}, {0, 32, 224, 128}, {0, 64, 224, 128}, {0, 96, 224, 128}, {0, 128, 224, 128}, {0, 160, 224, 128}, {0, 192, 224, 128}, {0, 224, 224, 128}, {0, 0, 0, 192}, {0, 32, 0, 192}, {0, 64, 0, 192}, {0, 96, 0, 192}, {0, 128, 0, 192}, {0, 160, 0, 192}, {0, 192, 0, 192}, {0, 224, 0, 192}, {0, 0, 32, 192}, {0, 32, 32, 192}, {0, 64, 32, 192}, {0, 96, 32, 192}, {0, 128, 32, 192}, {0, 160, 32, 192}, {0, 192, 32, 192}, {0, 224, 32, 192}, {0, 0, 64, 192}, {0, 32, 64, 192}, {0, 64, 64, 192}, {0, 96, 64, 192}, {0, 128, 64, 192}, {0, 160, 64, 192}, {0, 192, 64, 192}, {0, 224, 64, 192}, {0, 0, 96, 192}, {0, 32, 96, 192}, {0, 64, 96, 192}, {0, 96, 96, 192}, {0, 128, 96, 192}, {0, 160, 96, 192}, {0, 192, 96, 192}, {0, 224, 96, 192}, {0, 0, 128, 192}, {0, 32, 128, 192}, {0, 64, 128, 192}, {0, 96, 128, 192}, {0, 128, 128, 192}, {0, 160, 128, 192}, {0, 192, 128, 192}, {0, 224, 128, 192}, {0, 0, 160, 192}, {0, 32, 160, 192}, {0, 64, 160, 192}, {0, 96, 160, 192}, {0, 128, 160, 192}, {0, 160, 160, 192}, {0, 192, 160, 192}, {0, 224, 160, 192}, {0, 0, 192, 192}, {0, 32, 192, 192}, {0, 64, 192, 192}, {0, 96, 192, 192}, {0, 128, 192, 192}, {0, 160, 192, 192}, {0, 255, 251, 240}, {0, 160, 160, 164}, {0, 128, 128, 128}, {0, 255, 0, 0}, {0, 0, 255, 0}, {0, 255, 255, 0}, {0, 0, 0, 255}, {0, 255, 0, 255}, {0, 0, 255, 255}, {0, 255, 255, 255}
    };

    protected static byte[,] pal_8bit_WebSafe = new byte[,] {
      {0, 0, 0, 0}, {0, 0, 0, 51}, {0, 0, 0, 102}, {0, 0, 0, 153}, {0, 0, 0, 204}, {0, 0, 0, 255}, {0, 0, 51, 0}, {0, 0, 51, 51}, {0, 0, 51, 102}, {0, 0, 51, 153}, {0, 0, 51, 204}, {0, 0, 51, 255}, {0, 0, 102, 0}, {0, 0, 102, 51}, {0, 0, 102, 102}, {0, 0, 102, 153}, {0, 0, 102, 204}, {0, 0, 102, 255}, {0, 0, 153, 0}, {0, 0, 153, 51}, {0, 0, 153, 102}, {0, 0, 153, 153}, {0, 0, 153, 204}, {0, 0, 153, 255}, {0, 0, 204, 0}, {0, 0, 204, 51}, {0, 0, 204, 102}, {0, 0, 204, 153}, {0, 0, 204, 204}, {0, 0, 204, 255}, {0, 0, 255, 0}, {0, 0, 255, 51}, {0, 0, 255, 102}, {0, 0, 255, 153}, {0, 0, 255, 204}, {0, 0, 255, 255}, {0, 51, 0, 0}, {0, 51, 0, 51}, {0, 51, 0, 102}, {0, 51, 0, 153}, {0, 51, 0, 204}, {0, 51, 0, 255}, {0, 51, 51, 0}, {0, 51, 51, 51}, {0, 51, 51, 102}, {0, 51, 51, 153}, {0, 51, 51, 204}, {0, 51, 51, 255}, {0, 51, 102, 0}, {0, 51, 102, 51}, {0, 51, 102, 102}, {0, 51, 102, 153}, {0, 51, 102, 204}, {0, 51, 102, 255}, {0, 51, 153, 0}, {0, 51, 153, 51}, {0, 51, 153, 102}, {0, 51, 153, 153}, {0, 51, 153, 204}, {0, 51, 153, 255}, {0, 51, 204, 0}, {0, 51, 204, 51}, {0, 51, 204, 102}, {0, 51, 204, 153}, {0, 51, 204, 204}, {0, 51, 204, 255}, {0, 51, 255, 0}, {0, 51, 255, 51}, {0, 51, 255, 102}, {0, 51, 255, 153}, {0, 51, 255, 204}, {0, 51, 255, 255}, {0, 102, 0, 0}, {0, 102, 0, 51}, {0, 102, 0, 102}, {0, 102, 0, 153}, {0, 102, 0, 204}, {0, 102, 0, 255}, {0, 102, 51, 0}, {0, 102, 51, 51}, {0, 102, 51, 102}, {0, 102, 51, 153}, {0, 102, 51, 204}, {0, 102, 51, 255}, {0, 102, 102, 0}, {0, 102, 102, 51}, {0, 102, 102, 102}, {0, 102, 102, 153}, {0, 102, 102, 204}, {0, 102, 102, 255}, {0, 102, 153, 0}, {0, 102, 153, 51}, {0, 102, 153, 102}, {0, 102, 153, 153}, {0, 102, 153, 204}, {0, 102, 153, 255}, {0, 102, 204, 0}, {0, 102, 204, 51}, {0, 102, 204, 102}, {0, 102, 204, 153}, {0, 102, 204, 204}, {0, 102, 204, 255}, {0, 102, 255, 0}, {0, 102, 255, 51}, {0, 102, 255, 102}, {0, 102, 255, 153}, {0, 102, 255, 204}, {0, 102, 255, 255}, {0, 153, 0, 0}, {0, 153, 0, 51}, {0, 153, 0, 102}, {0, 153, 0, 153}, {0, 153, 0, 204}, {0, 153, 0, 255}, {0, 153, 51, 0}, {0, 153, 51, 51}, {0, 153, 51, 102}, {0, 153, 51, 153}, {0, 153, 51, 204}, {0, 153, 51, 255}, {0, 153, 102, 0}, {0, 153, 102, 51}, {0, 153, 102, 102}, {0, 153, 102, 153}, {0, 153, 102, 204}, {0, 153, 102, 255}, {0, 153, 153, 0}, {0, 153, 153, 51}, {0, 153, 153, 102}, {0, 153, 153, 153}, {0, 153, 153, 204}, {0, 153, 153, 255}, {0, 153, 204, 0}, {0, 153, 204, 51}, {0, 153, 204, 102}, {0, 153, 204, 153}, {0, 153, 204, 204}, {0, 153, 204, 255}, {0, 153, 255, 0}, {0, 153, 255, 51}, {0, 153, 255, 102}, {0, 153, 255, 153}, {0, 153, 255, 204}, {0, 153, 255, 255}, {0, 204, 0, 0}, {0, 204, 0, 51}, {0, 204, 0, 102}, {0, 204, 0, 153}, {0, 204, 0, 204}, {0, 204, 0, 255}, {0, 204, 51, 0}, {0, 204, 51, 51}, {0, 204, 51, 102}, {0, 204, 51, 153}, {0, 204, 51, 204}, {0, 204, 51, 255}, {0, 204, 102, 0}, {0, 204, 102, 51}, {0, 204, 102, 102}, {0, 204, 102, 153}, {0, 204, 102, 204}, {0, 204, 102, 255}, {0, 204, 153, 0}, {0, 204, 153, 51}, {0, 204, 153, 102}, {0, 204, 153, 153}, {0, 204, 153, 204}, {0, 204, 153, 255}, {0, 204, 204, 0}, {0, 204, 204, 51}, {0, 204, 204, 102}, {0, 204, 204, 153}, {0, 204, 204, 204}, {0, 204, 204, 255}, {0, 204, 255, 0}, {0, 204, 255, 51}, {0, 204, 255, 102}, {0, 204, 255, 153}, {0, 204, 255, 204}, {0, 204, 255, 255}, {0, 255, 0, 0}, {0, 255, 0, 51}, {0, 255, 0, 102}, {0, 255, 0, 153}, {0, 255, 0, 204}, {0, 255, 0, 255}, {0, 255, 51, 0}, {0, 255, 51, 51}, {0, 255, 51, 102}, {0, 255, 51, 153}, {0, 255, 51, 204}, {0, 255, 51, 255}, {0, 255, 102, 0}, {0, 255, 102, 51}, {0, 255, 102, 102}, {0, 255, 102, 153}, {0, 255, 102, 204}, {0, 255, 102, 255}, {0, 255, 153, 0}, {0, 255, 153, 51}, {0, 255, 153, 102}, {0, 255, 153, 153}, {0, 255, 153, 204}, {0, 255, 153, 255}, {0, 255, 204, 0}, {0, 255, 204, 51}, {0, 255, 204, 102}, {0, 255, 204, 153}, {0, 255, 204, 204}, {0, 255, 204, 255}, {0, 255, 255, 0}, {0, 255, 255, 51}, {0, 255, 255, 102}, {0, 255, 255, 153}, {0, 255, 255, 204}, {0, 255, 255, 255}
    };

    protected static byte[,] pal_4bit_Windows = new byte[,] {
      {0, 0, 0, 0}, {0, 128, 0, 0}, {0, 0, 128, 0}, {0, 128, 128, 0}, {0, 0, 0, 128}, {0, 128, 0, 128}, {0, 0, 128, 128}, {0, 128, 128, 128}, {0, 192, 192, 192}, {0, 255, 0, 0}, {0, 0, 255, 0}, {0, 255, 255, 0}, {0, 0, 0, 255}, {0, 255, 0, 255}, {0, 0, 255, 255}, {0, 255, 255, 255}
    };

    protected static byte[,] pal_1bit = new byte[,] {
      {0, 0, 0, 0}, {0, 255, 255, 255}
    };
    #endregion

    #region private member
    /// <summary>
    /// Set by initPallete on every indexed reduction and read by ArgbColorToIndex, the error
    /// diffusion and updatePallete. Because it is static, it is shared by every instance of the
    /// class.
    /// </summary>
    protected static byte[,] pal_proc;
    /// <summary>
    /// Number of rows in pal_proc. It bounds both the nearest-colour search and the palette entries
    /// copied to the output.
    /// </summary>
    protected static int paletteLength;
    /// <summary>
    /// Accumulates the packed byte currently being built by SetPixel4bitIndex or SetPixel1bitIndex.
    /// It is static and is carried from one call to the next.
    /// </summary>
    protected static byte bitBuffer;

    /// <summary>
    /// Chosen by initSetPixelIndexDelegate to match depth, and called once per pixel by
    /// toIndexColor.
    /// </summary>
    protected static SetPixelIndexDelegate setPixelIndexDelegate;
    #endregion

    #region constructor / destructor
    public ColorQuantizer() {
      depth = EDepth.DEPTH_8BIT;
      palleteType = EPalleteType.SYS_WIN;
      errorDiffusion = true;
      // Assigns the static table by reference, so the default custom palette is the same array as
      // pal_8bit_Sys_Win, not a copy of it.
      customPallete = pal_8bit_Sys_Win;
      transparentThreshold = 128;
    }
    #endregion

    #region private method
    /// <summary>
    /// Reads one pixel from a buffer locked as Format32bppArgb, whose bytes lie in memory as B, G,
    /// R, A. For example, x=3, y=2 and Stride=40 give offset 12+80=92. A null buffer yields opaque
    /// black instead of throwing.
    /// </summary>
    protected System.Drawing.Color GetPixel32bitColor(BitmapData aBitmapData, int aX, int aY) {
      if (aBitmapData == null) return System.Drawing.Color.Black;

      IntPtr scan0 = aBitmapData.Scan0;
      int     pos  = aX * 4 + (aBitmapData.Stride * aY);
      byte    b    = Marshal.ReadByte(scan0, pos);
      byte    g    = Marshal.ReadByte(scan0, pos + 1);
      byte    r    = Marshal.ReadByte(scan0, pos + 2);
      byte    a    = Marshal.ReadByte(scan0, pos + 3);
      return System.Drawing.Color.FromArgb(a, r, g, b);
    }

    /// <summary>
    /// Writes one pixel back in the same B, G, R, A byte order and offset formula as
    /// GetPixel32bitColor. A null buffer makes it return without writing.
    /// </summary>
    protected void SetPixel32bitColor(BitmapData aBitmapData, int aX, int aY, System.Drawing.Color aColor) {
      if (aBitmapData == null) return;

      IntPtr scan0 = aBitmapData.Scan0;
      int    pos   = aX * 4 + aBitmapData.Stride * aY;
      Marshal.WriteByte(scan0, pos,     aColor.B);
      Marshal.WriteByte(scan0, pos + 1, aColor.G);
      Marshal.WriteByte(scan0, pos + 2, aColor.R);
      Marshal.WriteByte(scan0, pos + 3, aColor.A);
    }

    /// <summary>
    /// One byte per pixel, so the byte offset is x plus the row start; no buffering is needed.
    /// </summary>
    protected void SetPixel8bitIndex(BitmapData aBitmapData, int aX, int aY, byte aIndex) {
      if (aBitmapData == null) return;

      IntPtr scan0 = aBitmapData.Scan0;
      int    pos   = aX + aBitmapData.Stride * aY;
      Marshal.WriteByte(scan0, pos, aIndex);
    }

    /// <summary>
    /// Packs two 4-bit indices per byte, with the even x in the high nibble. The whole byte is
    /// rewritten on each call, so the pixels of a row must be written left to right. The even pixel
    /// clears bitBuffer and the odd pixel ORs into what it left there.
    /// </summary>
    protected void SetPixel4bitIndex(BitmapData aBitmapData, int aX, int aY, byte aIndex) {
      if (aBitmapData == null) return;

      // Even x gives shift 4 (high nibble) and odd x gives shift 0; for example x=5 gives shift 0
      // and byte offset 2 in its row.
      int  shift = (1 - aX % 2) * 4;
      if (shift == 4)    bitBuffer = 0;    // Init. bitBuffer
      // The mask keeps only the low four bits of the index, so an index above 15 cannot spill into
      // the neighbouring nibble.
      bitBuffer |= (byte)((aIndex << shift) & (0xF << shift));

      IntPtr scan0 = aBitmapData.Scan0;
      int    pos   = aX / 2 + aBitmapData.Stride * aY;
      Marshal.WriteByte(scan0, pos, bitBuffer);
    }

    /// <summary>
    /// Packs eight 1-bit indices per byte, with the leftmost pixel in bit 7. As with the 4-bit
    /// writer, every call stores the partly built byte. Pixels at x%8 == 0 reset it, so a row must
    /// be written in increasing x.
    /// </summary>
    protected void SetPixel1bitIndex(BitmapData aBitmapData, int aX, int aY, byte aIndex) {
      if (aBitmapData == null) return;

      // For example, x=10 gives shift 5: bit 5 of byte 10/8 = 1 in that row.
      int  shift = (7 - aX % 8);
      if (shift == 7)    bitBuffer = 0;    // Init. bitBuffer
      bitBuffer |= (byte)((aIndex << shift) & (0x1 << shift));

      IntPtr scan0 = aBitmapData.Scan0;
      int    pos   = aX / 8 + aBitmapData.Stride * aY;
      Marshal.WriteByte(scan0, pos, bitBuffer);
    }
    #endregion

    #region public method
    /// <summary>
    /// 画像減色／色深変換
    /// </summary>
    /// <param name="srcBitmap"  >入力ビットマップ</param>
    /// <param name="dstBitmap"  >出力ビットマップ</param>
    /// <returns>true:正常終了 , false:異常終了</returns>
    public bool ReduceColor(Bitmap srcBitmap, out Bitmap dstBitmap) {
      // A null source produces a null output and false; every other path below returns true.
      if (srcBitmap == null) {
        dstBitmap = null;
        return false;
      }

      // 32-bit output is a plain copy of the source, so no palette or dithering is applied.
      if (depth == EDepth.DEPTH_32BIT) {
        dstBitmap = (Bitmap)srcBitmap.Clone();
        return true;
      }

      // Created in the target format up front; for the indexed depths its palette is replaced at
      // the end.
      dstBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, getPixelFormat());

      // For the direct-colour depths, GDI+ does the format conversion while drawing the source
      // into the new bitmap.
      if (depth == EDepth.DEPTH_24BIT || depth == EDepth.DEPTH_16BIT) {
        Graphics g = Graphics.FromImage(dstBitmap);
        g.DrawImage(srcBitmap, 0, 0, srcBitmap.Width, srcBitmap.Height);
        g.Dispose();
        return true;
      }

      // These two calls must come before toIndexColor, which reads pal_proc, paletteLength and
      // setPixelIndexDelegate.
      initPallete();
      initSetPixelIndexDelegate();

      // The palette entries are written after the pixel indices; the indices are positions into
      // the same pal_proc table.
      toIndexColor(srcBitmap, dstBitmap);

      // Update Pallete of dstBitmap
      updatePallete(dstBitmap);

      return true;
    }

    /// <summary>
    /// 透明色マスクに変換
    /// </summary>
    /// <param name="srcBitmap"  >入力ビットマップ（32bppARGB）</param>
    /// <param name="dstBitmap"  >出力ビットマップ（1bppIndexed）</param>
    /// <returns>true:正常終了 , false:異常終了</returns>
    public bool GetAlphaMask(Bitmap srcBitmap, out Bitmap dstBitmap) {
      // Returns false with a null output only for a null source. Any other source is converted
      // through a 32bpp ARGB lock regardless of its own format.
      if (srcBitmap == null) {
        dstBitmap = null;
        return false;
      }

      // Index 1 marks transparent pixels and index 0 marks opaque ones. The palette of this bitmap
      // is left as created.
      dstBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, PixelFormat.Format1bppIndexed);

      ToAlphaMask(srcBitmap, dstBitmap);

      return true;
    }
    #endregion

    #region protected method
    /// <summary>
    /// DepthからPixelFormatを取得
    /// </summary>
    /// <returns>PixelFormat</returns>
    protected PixelFormat getPixelFormat() {
      // Any depth not listed falls back to 1bpp indexed, matching the fallbacks in initPallete and
      // initSetPixelIndexDelegate.
      PixelFormat pixfmt;
      switch (depth) {
        case EDepth.DEPTH_32BIT:  pixfmt = PixelFormat.Format32bppArgb; break;
        case EDepth.DEPTH_24BIT:  pixfmt = PixelFormat.Format24bppRgb;  break;
        case EDepth.DEPTH_16BIT:  pixfmt = PixelFormat.Format16bppRgb565; break;
        case EDepth.DEPTH_8BIT:   pixfmt = PixelFormat.Format8bppIndexed; break;
        case EDepth.DEPTH_4BIT:   pixfmt = PixelFormat.Format4bppIndexed; break;
        case EDepth.DEPTH_1BIT:   pixfmt = PixelFormat.Format1bppIndexed; break;
        default:                  pixfmt = PixelFormat.Format1bppIndexed; break;
      }
      return pixfmt;
    }

    /// <summary>
    /// パレット初期化
    /// </summary>
    protected void initPallete() {
      // CustomPallete and the palette type take effect only at 8-bit depth; the 4-bit and 1-bit
      // depths ignore them.
      switch (depth) {
        case EDepth.DEPTH_8BIT:
          switch (palleteType) {
            case EPalleteType.SYS_WIN:       pal_proc = pal_8bit_Sys_Win;       break;
            case EPalleteType.SYS_WIN_PAINT: pal_proc = pal_8bit_Sys_Win_Paint; break;
            case EPalleteType.WEB_SAFE:      pal_proc = pal_8bit_WebSafe;       break;
            case EPalleteType.CUSTOM:        pal_proc = customPallete;          break;
            default:                         pal_proc = pal_1bit;               break;
          }
          break;
        case EDepth.DEPTH_4BIT:
          pal_proc = pal_4bit_Windows; break;
        case EDepth.DEPTH_1BIT:
          pal_proc = pal_1bit; break;
        default:
          pal_proc = pal_1bit; break;
      }
      // Length counts every element of the 2-D array, and each row has four columns. For example,
      // a 16-row table has Length 64, giving 16 colours.
      paletteLength = pal_proc.Length / 4;
    }
    
    /// <summary>
    /// IndexPixelの色深にあったSetPixel()メソッドをセットする
    /// </summary>
    protected void initSetPixelIndexDelegate() {
      // Chooses the packed writer whose byte layout matches the PixelFormat from getPixelFormat
      // for the same depth.
      switch (depth) {
        case EDepth.DEPTH_8BIT: setPixelIndexDelegate = new SetPixelIndexDelegate(SetPixel8bitIndex);  break;
        case EDepth.DEPTH_4BIT: setPixelIndexDelegate = new SetPixelIndexDelegate(SetPixel4bitIndex);  break;
        case EDepth.DEPTH_1BIT: setPixelIndexDelegate = new SetPixelIndexDelegate(SetPixel1bitIndex);  break;
        default:                setPixelIndexDelegate = new SetPixelIndexDelegate(SetPixel1bitIndex);  break;
      }
    }

    /// <summary>
    /// 第１引数のBitmapから第２引数のBitmapに、インデックスカラーで書き込む
    /// </summary>
    /// <param name="srcBitmap">ソースビットマップ</param>
    /// <param name="dstBitmap">デスティネーションビットマップ</param>
    protected void toIndexColor(Bitmap srcBitmap, Bitmap dstBitmap) {
      // Working on a clone leaves the caller's bitmap unchanged while the error diffusion writes
      // adjusted colours into the read buffer.
      Bitmap clone = (Bitmap)srcBitmap.Clone();
      Rectangle rect = new Rectangle(0, 0, clone.Width, clone.Height);
      // Locking as Format32bppArgb gives the 4-bytes-per-pixel layout that GetPixel32bitColor and
      // the diffusion code assume, whatever the source format is.
      BitmapData r_data = clone.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      BitmapData w_data = dstBitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, dstBitmap.PixelFormat);
      {
        System.Drawing.Color srcArgb;
        byte                 dstIndex;
        // Rows run top to bottom and pixels left to right. The packed writers need this order, and
        // it makes the diffusion reach only pixels not yet read.
        for (int y = 0; y < r_data.Height; y++) {
          for (int x = 0; x < r_data.Width; x++) {

            // The colour read here already includes any error spread onto this pixel by earlier
            // neighbours.
            srcArgb  = GetPixel32bitColor(r_data, x, y);
            dstIndex = ArgbColorToIndex(srcArgb);

            // The error is taken between this pixel's colour and the chosen palette colour, so it
            // must be spread after the index is found and before the next pixel is read.
            if (errorDiffusion) {
              ErrorDiffusion_FloydSteinberg(r_data, x, y, srcArgb, dstIndex);
            }

            setPixelIndexDelegate(w_data, x, y, dstIndex);
          }
        }
      }
      // Unlocking commits the written indices to dstBitmap. The clone is then released, and its
      // adjusted pixels are discarded.
      dstBitmap.UnlockBits(w_data);
      clone.UnlockBits(r_data);
      clone.Dispose();
    }

    /// <summary>
    /// 第１引数のBitmapから第２引数のBitmapに、上下反転した透明色マスクを書き込む
    /// </summary>
    /// <param name="srcBitmap">ソースビットマップ</param>
    /// <param name="dstBitmap">デスティネーションビットマップ</param>
    protected void ToAlphaMask(Bitmap srcBitmap, Bitmap dstBitmap) {
      Bitmap clone = (Bitmap)srcBitmap.Clone();
      Rectangle rect = new Rectangle(0, 0, clone.Width, clone.Height);
      // Read through a 32bpp ARGB lock so that the alpha byte is available at offset +3 of each
      // pixel.
      BitmapData r_data = clone.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      BitmapData w_data = dstBitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, dstBitmap.PixelFormat);
      {
        System.Drawing.Color srcArgb;
        byte                 dstIndex;
        // x is the inner loop, so each flipped row is still written in increasing x, as
        // SetPixel1bitIndex requires.
        for (int y = 0; y < r_data.Height; y++) {
          for (int x = 0; x < r_data.Width; x++) {

            srcArgb = GetPixel32bitColor(r_data, x, y);
            if (srcArgb.A < transparentThreshold) {
              dstIndex = 1;        // 透明
            } else {
              dstIndex = 0;        // 不透明
            }

            // Source row y goes to row Height-1-y; for example, with Height 10, row 0 lands on row
            // 9.
            SetPixel1bitIndex(w_data, x, r_data.Height - (y + 1), dstIndex);
          }
        }
      }
      dstBitmap.UnlockBits(w_data);
      clone.UnlockBits(r_data);
      clone.Dispose();
    }

    /// <summary>
    /// updatePallete
    /// </summary>
    /// <param name="dstBitmap">DstのPallete()を更新する</param>
    protected void updatePallete(Bitmap dstBitmap) {
      // Palette returns a palette already sized for the bitmap's indexed format; here it is filled
      // from pal_proc.
      ColorPalette pal = dstBitmap.Palette;

      for (int i = 0; i < paletteLength; i++) {
        // The three-argument FromArgb makes each entry fully opaque; column 0 of the table is not
        // used.
        pal.Entries[i] = System.Drawing.Color.FromArgb(pal_proc[i, 1], pal_proc[i, 2], pal_proc[i, 3]);
      }
      // Entries beyond the table length, if the format has more slots, get a grey whose three
      // channels all equal paletteLength. For example, a 16-row table leaves the extra entries at
      // (16, 16, 16).
      for (int i = paletteLength; i < pal.Entries.Length; i++) {
        pal.Entries[i] = System.Drawing.Color.FromArgb(paletteLength, paletteLength, paletteLength);
      }

      // CF. ColorPaletteは引き渡しオブジェクトじゃないので代入する。
      dstBitmap.Palette = pal;
    }


    /// <summary>
    /// 入力Argbに近似したPallete番号を返す（最近傍探索）
    /// </summary>
    /// <param name="argb">入力色</param>
    /// <returns>Pallete番号</returns>
    protected byte ArgbColorToIndex(System.Drawing.Color argb) {
      // nearest starts at 0 and only changes when a strictly smaller distance is found.
      int  dist = 0, dist_tmp = 0, nearest = 0;

      byte A = argb.A;
      int  R = argb.R;
      int  G = argb.G;
      int  B = argb.B;
      // Transparent pixels skip the search and map to index 0, whatever colour that entry holds.
      if (A < transparentThreshold) {
        return 0;
      }

      // (x0, y0, z0)の点から、(x1, y1, z1)の点へのマンハッタン距離：
      // distance = |x0-x1| + |y0-y1| + |z0-z1|

      // 初期値
      int r = pal_proc[0, 1] - R;
      int g = pal_proc[0, 2] - G;
      int b = pal_proc[0, 3] - B;
      // Each term is a branch-free absolute value. For r = -5, r>>31 is -1, (-5 ^ -1) is 4 and 4 -
      // (-1) is 5. For r >= 0 the shift is 0 and r is unchanged.
      dist = ((r ^ (r >> 31)) - (r >> 31)) + ((g ^ (g >> 31)) - (g >> 31)) + ((b ^ (b >> 31)) - (b >> 31));

      // 最小距離計算ループ開始
      for (int n = 1; n < paletteLength; n++) {
        r = pal_proc[n, 1] - R;
        g = pal_proc[n, 2] - G;
        b = pal_proc[n, 3] - B;
        dist_tmp = ((r ^ (r >> 31)) - (r >> 31)) + ((g ^ (g >> 31)) - (g >> 31)) + ((b ^ (b >> 31)) - (b >> 31));
        // The strict comparison means that on equal distances the earlier palette index wins.
        if (dist > dist_tmp) {
          dist = dist_tmp;
          nearest = n;
        }
      }

      // The cast assumes the index fits in a byte; the built-in tables are small enough for this
      // to hold.
      return (byte)nearest;
    }

    /// <summary>
    /// 誤差拡散Ditherによる低Depth化
    /// </summary>
    /// <param name="data">入力ビットマップデータ</param>
    /// <param name="srcX">入力X座標</param>
    /// <param name="srcY">入力Y座標</param>
    /// <param name="srcArgb">入力ビットマップデータから抽出した現在ターゲットの色</param>
    /// <param name="dstIndex">入力ビットマップデータから抽出した現在ターゲットの色から求めた低Depthインデックス値</param>
    protected void ErrorDiffusion_FloydSteinberg(BitmapData data, int srcX, int srcY, System.Drawing.Color srcArgb, byte dstIndex) {
      // pos_c is the current pixel's offset in the 32bpp buffer, and pos_d is the pixel directly
      // below it, one stride further on.
      IntPtr srcAdr_0 = data.Scan0;
      int pos_c = srcX * 4 + (data.Stride * srcY);
      int pos_d = pos_c + data.Stride;

      // The error is signed and per channel. For example, R=200 mapped to a palette R of 192 gives
      // errR=8, and the right neighbour then gains 8*7>>4 = 3. Alpha is not diffused.
      int errR = srcArgb.R - pal_proc[dstIndex, 1];
      int errG = srcArgb.G - pal_proc[dstIndex, 2];
      int errB = srcArgb.B - pal_proc[dstIndex, 3];

      // Default
      if (srcX < (data.Width - 1)) {          // Rightmost
        // The right neighbour receives 7/16 of the error. It is skipped in the last column so the
        // offset does not wrap onto the next row.
        FloydSteinberg_Burkes_Core(srcAdr_0, pos_c + 4, 7, errR, errG, errB);
      }
      // The row below gets 3/16 below-left, 5/16 directly below and 1/16 below-right. Nothing is
      // spread from the last row, and the column checks keep the writes inside the row.
      if (srcY < (data.Height - 1)) {         // Bottom
        if (srcX != 0) {                      // Leftmost
          FloydSteinberg_Burkes_Core(srcAdr_0, pos_d - 4, 3, errR, errG, errB);
        }

        FloydSteinberg_Burkes_Core(srcAdr_0, pos_d, 5, errR, errG, errB);

        if (srcX < data.Width - 1) {          // Rightmost
          FloydSteinberg_Burkes_Core(srcAdr_0, pos_d + 4, 1, errR, errG, errB);
        }
      }
    }

    /// <summary>
    /// FloydSteinberg_Burkes_Core
    /// 値が255を超えていたら255、0未満だったら0とする
    /// </summary>
    /// <param name="srcAdr"   >入力ビットマップデータのScan0</param>
    /// <param name="targetPos">処理対象Pos</param>
    /// <param name="value"    >乗数値(/16する)</param>
    /// <param name="errR"     >R用誤差値</param>
    /// <param name="errG"     >G用誤差値</param>
    /// <param name="errB"     >B用誤差値</param>
    protected void FloydSteinberg_Burkes_Core(IntPtr srcAdr, int targetPos, int value, int errR, int errG, int errB) {
      // The weight times the error is divided by 16 with an arithmetic shift, which rounds toward
      // negative infinity: 7 * -10 = -70 gives -5, not -4. Byte +2 is red, +1 green and +0 blue in
      // the B, G, R, A layout.
      int r = (Marshal.ReadByte(srcAdr, targetPos + 2)) + ((value * errR) >> 4);
      int g = (Marshal.ReadByte(srcAdr, targetPos + 1)) + ((value * errG) >> 4);
      int b = (Marshal.ReadByte(srcAdr, targetPos    )) + ((value * errB) >> 4);
      // Each sum is clamped to 0..255 before it is stored, so a large error saturates the channel
      // instead of wrapping the byte.
      if (r > 255) {
        r = 255;
      }
      else if (r < 0) {
        r = 0;
      }
      Marshal.WriteByte(srcAdr, targetPos + 2, (byte)r);

      if (g > 255) {
        g = 255;
      }
      else if (g < 0) {
        g = 0;
      }
      Marshal.WriteByte(srcAdr, targetPos + 1, (byte)g);

      if (b > 255) {
        b = 255;
      }
      else if (b < 0) {
        b = 0;
      }
      // Only the three colour bytes are rewritten; the alpha byte at +3 keeps its value, so the
      // transparency test still sees the original alpha.
      Marshal.WriteByte(srcAdr, targetPos    , (byte)b);
    }
    #endregion
  }
}
