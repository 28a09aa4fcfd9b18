using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using GeodeWPF.Common;
using GeodeWPF.Licensing;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF
{
    /// <summary>
    /// The program's start. Arguments: "-parent ID" names the parent application whose pipe
    /// geode-ID takes the results (none or 0: stand-alone); "-mode IMG|DEM|ANY" is the kind of data
    /// the parent asks for; "-filter" shows the sources that can't give it as unsupported.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The machine's map sources, beside the program.</summary>
        public static readonly string MachineIniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servers_REQUIRED.ini");

        /// <summary>The user's folder, beside the tile cache.</summary>
        public static readonly string UserFolder = Path.GetDirectoryName(GeodeTileLoader.DefaultCacheFolder);

        private MainViewModel viewModel;

        /// <summary>What the parent application asks for: any data, an image or a grid.</summary>
        public ExportMode ExportMode { get; set; } = ExportMode.ANY;

        /// <summary>When set, sources that can't give ExportMode's data are shown as unsupported.</summary>
        public bool ExportModeFilterEnabled { get; private set; }

        /// <summary>The process's server certificate check, which asks the user about bad certificates.</summary>
        public GeodeServerCertificateValidator SSLValidator { get; } = new GeodeServerCertificateValidator();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ReadArguments(e.Args);
            CoordConverter.InitializeGCSAsync();
            ServicePointManager.ServerCertificateValidationCallback = SSLValidator.ValidateServerCertificate;
            if (ParentApp.Default.HasParent)
            {
                StartLicensing();
            }

            var window = new MainWindow();
            try
            {
                viewModel = new MainViewModel(MachineIniPath, Path.Combine(UserFolder, "Servers.ini"), Path.Combine(UserFolder, "SourceTree.xml"), window);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetChainedMessage(), "Geode", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
            window.SetViewModel(viewModel);
            MainWindow = window;
            window.Show();
            viewModel.SelectDefaultSource();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            viewModel?.SaveTree();
            try
            {
                ParentApp.Default.SendTerminationNotice(viewModel?.DownloadedToParent == true ? CloseReason.DOWNLOAD_COMPLETE : CloseReason.CANCELED);
            }
            catch (TimeoutException)
            {
                GLog.LogWarning("The parent application did not take the termination notice.");
            }
            base.OnExit(e);
        }

        private void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].TrimStart('-', '/').ToLowerInvariant())
                {
                    case "parent" when i + 1 < args.Length && long.TryParse(args[i + 1], out long parentId):
                        ParentApp.Default.ParentID = parentId;
                        i++;
                        break;
                    case "mode" when i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out ExportMode mode):
                        ExportMode = mode;
                        i++;
                        break;
                    case "filter":
                        ExportModeFilterEnabled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the parent for the licence and reads it off the UI thread; the sources it covers
        /// unlock when it arrives. A refused licence leaves them locked.
        /// </summary>
        private void StartLicensing()
        {
            Task.Run(() => ParentApp.Default.GetLicensingProvider().GetLicensingInfoAsync()).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    GLog.LogError("No licence from the parent application: {0}", t.Exception);
                }
                else
                {
                    Restrictions.LicensingInfo = t.Result;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
