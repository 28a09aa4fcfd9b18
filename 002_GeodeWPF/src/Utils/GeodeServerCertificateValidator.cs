/*
 * Supplies a certificate validation callback that accepts certificates without policy errors and
 * asks the most recently pushed user handler about the rest. Each decision is cached by
 * certificate hash for the life of the instance, so the handler is asked once per certificate.
 */
using System;
using System.Net.Security;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace GeodeWPF.Utils
{
  public class GeodeServerCertificateValidator
  {
    private List<RemoteCertificateValidationCallback> userHandlers = new List<RemoteCertificateValidationCallback>();

    private List<string> acceptedCerts = new List<string>();
    private List<string> rejectedCerts = new List<string>();

    public bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
    {
      // No errors, accept
      if (sslPolicyErrors == SslPolicyErrors.None)
        return true;

      // The hash string identifies the certificate in both cache lists.
      string certHash = certificate.GetCertHashString();

      // Check cache first
      if (acceptedCerts.Contains(certHash))
        return true;
      if (rejectedCerts.Contains(certHash))
        return false;

      // No handlers? Reject
      if (userHandlers.Count == 0)
        return false;

      // We currently use only 1 handler
      bool accepted = userHandlers[0](sender, certificate, chain, sslPolicyErrors);

      // Cache the result to avoid interrupting the user on every request
      if (accepted)
        acceptedCerts.Add(certHash);
      else
        rejectedCerts.Add(certHash);

      // Cached decisions stay in force after the handler that made them is removed.
      return accepted;
    }

    public void PushHandler(RemoteCertificateValidationCallback handler)
    {
      // Inserting at the front makes the newest handler the one consulted.
      userHandlers.Insert(0, handler);
    }

    public void RemoveHandler(RemoteCertificateValidationCallback handler)
    {
      userHandlers.Remove(handler);
    }
  }
}
