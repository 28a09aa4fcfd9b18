/*
 * Modal window that lists why a server's certificate failed validation and lets the user accept it
 * anyway. The ignore button closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;

namespace GeodeWPF
{
    /// <summary>
    /// Dialog to allow the user to view and ignore SSL/TLS errors
    /// </summary>
    public partial class SSLCertOverrideDialog : Window
    {
        readonly SslPolicyErrors sslPolicyErrors;
        readonly X509Certificate certificate;
        public SSLCertOverrideDialog(Uri uri, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            InitializeComponent();

            var problemMessage = new List<string>();
            // Only failing chain statuses are listed, one per line; if there are none, the text
            // ends after the line naming the host.
            foreach (var cs in chain.ChainStatus)
            {
                if (cs.Status != X509ChainStatusFlags.NoError)
                {
                    problemMessage.Add(cs.StatusInformation);
                }
            }

            var message = $"The security certificate presented by {uri.Host} is invalid:\n" + string.Join("\n", problemMessage);
            this.problemDesc.Text = message;
            this.certificate = certificate;
            this.sslPolicyErrors = sslPolicyErrors;
        }

        // Dialog returns 'true' if the user accepts the error presented
        private void ignoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and returns this
            // value to the caller.
            this.DialogResult = true;
        }
    }
}
