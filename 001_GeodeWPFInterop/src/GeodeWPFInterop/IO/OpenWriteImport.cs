using System.Windows;

namespace GeodeWPFInterop.IO
{
}
