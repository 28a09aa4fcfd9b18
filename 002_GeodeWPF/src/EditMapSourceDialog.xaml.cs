using GeodeWPF.Controls;
using System;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;

namespace GeodeWPF
{
    /// <summary>
    /// Interaction logic for EditMapSourceDialog.xaml
    /// 
    /// This dialog allows the user to edit a map source.
    /// </summary>
    public partial class EditMapSourceDialog : Window
    {
        /// <summary>
        /// Construct a dialog and assign the model to the data context of the dialog control
        /// </summary>
        /// <param name="model"></param>
        public EditMapSourceDialog(EditMapSourceViewModel model)
        {
            // The model is assigned before InitializeComponent so bindings, including the zoom
            // values read below, already hold model values when the controls are built.
            DataContext = model;
            InitializeComponent();
            // Other cases keep the XAML title.
            if (model.IsViewOnly)
            {
                Title = "View Map Source";
            }
            else if (model.CanChangeProtocol)
            {
                Title = "Add Map Source";
            }
            Loaded += delegate
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
            MinZoomUpDown.LowerBound = 1;
            // Each limit bounds the other, so with minimum 3 and maximum 18 the minimum ranges 1
            // to 18 and the maximum ranges 3 to 32.
            MinZoomUpDown.UpperBound = MaxZoomUpDown.Value;
            MaxZoomUpDown.LowerBound = MinZoomUpDown.Value;
            MaxZoomUpDown.UpperBound = 32;
        }

        /// <summary>
        /// Event handler for the OK button.  This dialog ignores user input and relies on validation.  Automatically set dialog result to true.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window, which also runs OnClosing.
            DialogResult = true;
        }

        /// <summary>
        /// Register ourself as a SSL cert problem listener
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoaded(object sender, EventArgs e)
        {
            var app = Application.Current as App;
            app?.SSLValidator.PushHandler(ShowSSLCertProblem);
        }

        /// <summary>
        /// Cancel the viewmodel and deregister as a SSL cert problem listener.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (DataContext is EditMapSourceViewModel model)
            {
                // Validation is cancelled whether the dialog closes by OK, Cancel or the title
                // bar.
                model.CancelValidation();
            }

            var app = Application.Current as App;
            // Removal matches the pushed handler because delegates from the same method and
            // instance compare equal.
            app?.SSLValidator.RemoveHandler(ShowSSLCertProblem);
        }

        /// <summary>
        /// SSL Cert issue handler.  If raised make sure it happens on the UI thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool ShowSSLCertProblem(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (!CheckAccess())
            {
                // Invoke blocks the calling thread until the user answers, then passes that answer
                // back to the validator.
                return Dispatcher.Invoke(delegate
                {
                    return GetSecurityOverride(certificate, chain, sslPolicyErrors);
                });
            }
            else
            {
                return GetSecurityOverride(certificate, chain, sslPolicyErrors);
            }
        }

        /// <summary>
        /// Sll cert issue handler.  Show the associated dialog to the user.
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool GetSecurityOverride(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // URI must parse as an absolute address here, or the Uri constructor throws.
            var certOverrideDialog = new SSLCertOverrideDialog(new Uri((DataContext as EditMapSourceViewModel).URI), certificate, chain, sslPolicyErrors)
            {
                Owner = this,
            };

            var result = certOverrideDialog.ShowDialog();
            // Closing the dialog without accepting returns null or false, and both reject the
            // certificate.
            if (result.HasValue && result.Value)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// React to changes in the minimum zoom so that the maximum zoom always has a possible range.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MinZoomUpDown_OnValueChanged(object sender, FloatingNumericValueChangedEventArgs e)
        {
            // ValueChanged can fire while InitializeComponent is still creating controls, before
            // MaxZoomUpDown exists.
            if (MaxZoomUpDown != null)
            {
                MaxZoomUpDown.LowerBound = e.Value;
            }
        }

        /// <summary>
        /// React to changes in the maximum zoom so that the minimum zoom always has a possible range
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MaxZoomUpDown_OnValueChanged(object sender, FloatingNumericValueChangedEventArgs e)
        {
            // ValueChanged can fire while InitializeComponent is still creating controls, before
            // MinZoomUpDown exists.
            if (MinZoomUpDown != null)
            {
                MinZoomUpDown.UpperBound = e.Value;
            }
        }
    }
}
