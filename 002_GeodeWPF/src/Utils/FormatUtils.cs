/*
 * Formats a byte count with binary units and up to two decimals.
 */
namespace GeodeWPF.Utils
{
  public static class FormatUtils
  {
    public static string FormatByteSize(long size)
    {
      double fsize = size;
      string suffix = "bytes";

      // Thresholds are strict: exactly 1024 gives "1024 bytes", while 1536 gives "1.5 kB".
      if (size > 1024 * 1024 * 1024)
      {
        fsize /= 1024 * 1024 * 1024;
        suffix = "GB";
      }
      else if (size > 1024 * 1024)
      {
        fsize /= 1024 * 1024;
        suffix = "MB";
      }
      else if (size > 1024)
      {
        fsize /= 1024;
        suffix = "kB";
      }

      return string.Format("{0:0.##} {1}", fsize, suffix);
    }
  }
}
