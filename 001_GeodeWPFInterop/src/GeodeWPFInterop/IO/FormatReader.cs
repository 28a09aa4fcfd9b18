using System.Windows;

namespace GeodeWPFInterop.IO
{
    public class FormatReader
    {
    }
}
