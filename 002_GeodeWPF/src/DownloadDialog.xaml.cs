/*
 * Hosts an export run driven by a DownloadViewModel, which becomes the data context. Once loaded,
 * the window subscribes three filename-request handlers and starts the export. Each handler shows
 * a modal save dialog preset to one file type and writes the chosen path back into the event args
 * only on confirmation. The window is dragged by its body and recenters over its owner when
 * resized.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace GeodeWPF
{
	public partial class DownloadDialog : Window
	{
		readonly DownloadViewModel dvm;

		public DownloadDialog(DownloadViewModel dvm)
		{
			this.dvm = dvm;

			InitializeComponent();

			DataContext = dvm;
		}

		private void downloadDialogWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Handlers are attached before starting the export so requests raised during it find a
			// listener.
			dvm.GetImageFilename  += dvm_GetImageFilename;
			dvm.GetGridFilename   += dvm_GetGridFilename;
			dvm.GetVectorFilename += dvm_GetVectorFilename;

			dvm.StartExportTask(this);
		}

		private void dvm_GetImageFilename(object sender, GetFilenameEventArgs e)
		{
			var SaveFileDialog1 = new SaveFileDialog()
			{
				FileName = e.Filename,
				DefaultExt = ".png",
				Filter = "PNG files (.png)|*.png"
			};

			bool? result = SaveFileDialog1.ShowDialog(this);

			// On cancel, Result and Filename stay as the view model set them.
			if (result.HasValue && result.Value == true)
			{
				e.Result = true;
				e.Filename = SaveFileDialog1.FileName;
			}
		}

		private void dvm_GetGridFilename(object sender, GetFilenameEventArgs e)
		{
			var SaveFileDialog1 = new SaveFileDialog()
			{
				FileName = e.Filename,
				DefaultExt = ".grd",
				Filter = "Grid files (.grd)|*.grd"
			};

			bool? result = SaveFileDialog1.ShowDialog(this);

			if (result.HasValue && result.Value == true)
			{
				e.Result = true;
				e.Filename = SaveFileDialog1.FileName;
			}
		}

		private void dvm_GetVectorFilename(object sender, GetFilenameEventArgs e)
		{
			var SaveFileDialog1 = new SaveFileDialog()
			{
				FileName = e.Filename,
				DefaultExt = ".gml",
				Filter = "GML files (.gml)|*.gml"
			};

			bool? result = SaveFileDialog1.ShowDialog(this);

			if (result.HasValue && result.Value == true)
			{
				e.Result = true;
				e.Filename = SaveFileDialog1.FileName;
			}
		}

		private void downloadDialogWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void downloadDialogWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (Owner != null)
			{
				// Example: owner Left 100, width 800, dialog width 400 gives Left 300.
				Left = Owner.Left + (Owner.ActualWidth - e.NewSize.Width) / 2;
				Top = Owner.Top + (Owner.ActualHeight - e.NewSize.Height) / 2;
			}
		}
	}
}
