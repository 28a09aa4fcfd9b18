/*
 * Opens a URL by handing it to the operating system, and on any failure shows a warning message
 * box and logs the exception.
 */
using System;
using System.Windows;
using GeodeWPF.Utils;

namespace GeodeWPF.WebUtils {

    public static class Hyperlink {
        public static void Navigate(string hyperlinkUrl) {
            try {
                // it's just best to let the OS figure out how to navigate a URL.
                System.Diagnostics.Process.Start(hyperlinkUrl);
            } catch (Exception e) {
                // A null URL gets the generic failure message.
                MessageBox.Show(
                    hyperlinkUrl != null ?
                    "Failed to navigate to '" + hyperlinkUrl + "'" :
                    "Failed to navigate",
                    "Navigation Failure",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation
                );
                GLog.LogError("Failed to navigate: {0}", e);
            }
        }
    }
}
