using System.Drawing.Imaging;

namespace ColorManager {
  /// <summary>
  /// 色深ごとのインデックス書き込みメソッド
  /// </summary>
  public delegate void SetPixelIndexDelegate(BitmapData aBitmapData, int aX, int aY, byte aIndex);
}
