/*
 * Which palette 8-bit output uses: three fixed tables or a caller-supplied one.
 */
namespace ColorManager {
  /// <summary>
  /// 8bit出力時のPallete種別
  /// </summary>
  public enum EPalleteType {
    SYS_WIN,
    SYS_WIN_PAINT,
    WEB_SAFE,
    CUSTOM
  }
}
