using System.Windows;
using GeodeWPF.Utils;

namespace GeodeWPF
{
    public partial class App : Application
    {
        /// <summary>What the parent application asks for: any data, an image or a grid.</summary>
        public ExportMode ExportMode { get; private set; } = ExportMode.ANY;

        /// <summary>When set, sources that can't give ExportMode's data are shown as unsupported.</summary>
        public bool ExportModeFilterEnabled { get; private set; }

        /// <summary>The process's server certificate check, which asks the user about bad certificates.</summary>
        public GeodeServerCertificateValidator SSLValidator { get; } = new GeodeServerCertificateValidator();
    }
}
