using System;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Mail
{
    /// <summary>
    /// Encapsulates properties for secure communication
    /// </summary>
    [Serializable]
    public class Security
    {
        /// <summary>
        /// Callback for validating a security certificate.
        /// </summary>
        [NonSerialized]
        public RemoteCertificateValidationCallback ValidationCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="Security"/> class.
        /// </summary>
        public Security()
        {
            this.Protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            this.CheckCertificateRevocation = false;
        }

        /// <summary>
        /// Indicates whether the certificate revocation list is checked during authentication.
        /// </summary>
        [Description("Indicates whether the certificate revocation list is checked during authentication.")]
        [DefaultValue(false)]
        public bool CheckCertificateRevocation { get; set; }

        /// <summary>
        /// Gets or sets the SSL Protocols available.
        /// </summary>
        [Description("Gets or sets the SSL Protocols available.")]
        [DefaultValue(SslProtocols.Tls)]
        public SslProtocols Protocols { get; set; }
    }

    /// <summary>
    /// Encapsulates properties for secure client communication
    /// </summary>
    [Serializable]
    public class ClientSecurity : Security
    {
        /// <summary>
        /// Callback for local certificate selection.
        /// </summary>
        [NonSerialized]
        public LocalCertificateSelectionCallback SelectionCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSecurity"/> class.
        /// </summary>
        public ClientSecurity()
        {
            this.TargetHost = String.Empty;
            this.Certificates = new X509CertificateCollection();
        }

        #region Properties

        /// <summary>
        /// The collection of client certificates.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public X509CertificateCollection Certificates { get; set; }

        /// <summary>
        /// Gets or sets the remote host to be authenticated.
        /// </summary>
        [Description("Gets or sets the remote host to be authenticated.")]
        [DefaultValue("")]
        public string TargetHost { get; set; }

        #endregion
    }

    /// <summary>
    /// Encapsulates properties for secure server communication
    /// </summary>
    [Serializable]
    public class ServerSecurity : Security
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSecurity"/> class.
        /// </summary>
        public ServerSecurity()
        {
            this.Certificate = null;
            this.RequireClientCertificate = false;
        }

        #region Properties

        /// <summary>
        /// Indicates whether the server requires a client certificate.
        /// </summary>
        [Description("Indicates whether the server requires a client certificate.")]
        [DefaultValue(false)]
        public bool RequireClientCertificate { get; set; }

        /// <summary>
        /// The certificate used.
        /// </summary>
        public X509Certificate Certificate { get; set; }

        #endregion
    }
}
