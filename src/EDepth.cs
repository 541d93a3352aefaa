/*
 * Output colour depths, from 32-bit direct colour to 1-bit indexed.
 */
namespace ColorManager {
  /// <summary>
  /// 出力色深
  /// </summary>
  public enum EDepth {
    DEPTH_32BIT,
    DEPTH_24BIT,
    DEPTH_16BIT,
    DEPTH_8BIT,
    DEPTH_4BIT,
    DEPTH_1BIT
  }
}
