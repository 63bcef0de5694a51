using System;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Briderix.Mail
{
    /// <summary>
    /// Defines a mail session.
    /// </summary>
    [Serializable]
    public class MailSession : AuthenticatedSession, ICloneable
    {
        /// <summary>
        /// These defaults match the DefaultValue attributes below. Protocols allow only the TLS
        /// 1.0, 1.1 and 1.2 flags.
        /// </summary>
        public MailSession()
        {
            Security = new MailSecurity();
            BlockSize = 8192;
            this.Security.Protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            this.Authentication = Mail.Authentication.Auto;
            UseSubmissionPort = true;
        }

        /// <summary>
        /// Gets or sets the type of authentication to use when accessing the mail server.
        /// </summary>
        [Description("Authentication technique to use."),
        DefaultValue(Authentication.Auto)]
        public Authentication Authentication { get; set; }

        /// <summary>
        /// Gets or sets the buffer size used during file and socket I/O.
        /// </summary>
        [Category("Data"),
        Description("Gets or sets the buffer size used during file and socket I/O."),
        DefaultValue(8192)]
        public int BlockSize { get; set; }

        /// <summary>
        /// Gets or sets the security information used to authenticate the mail client.
        /// </summary>
        [Category("Authentication"),
        Description("Specifies the privacy options to use with the mail server.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new MailSecurity Security { get; set; }

        /// <summary>
        /// Returns a new instance of MailSession, copying the settings of the current one.
        /// </summary>
        public new object Clone()
        {
            // The certificates go into a new collection, so adding or removing certificates on the
            // clone leaves the original list unchanged. The certificate objects themselves are
            // shared.
            X509CertificateCollection certs = new X509CertificateCollection();
            foreach (X509Certificate cert in Security.Certificates) {
                certs.Add(cert);
            }
            
            string hostname = this.LocalEndPoint.HostNameOrAddress;
            if (this.LocalEndPoint.ToString().StartsWith("0.0.0.0:"))
            {
                hostname = "0.0.0.0";
            }
            
            // New endpoint, proxy and security objects keep later edits to the clone off the
            // original. The callbacks are shared. LocalEndPoint, RemoteEndPoint, Proxy and
            // Proxy.RemoteEndPoint must all be non-null, or this throws.
            return new MailSession() {
            	BlockSize = this.BlockSize,
            	Domain = this.Domain,
            	Username = this.Username,
            	ServicePrincipleName = this.ServicePrincipleName,
            	Password = this.Password,
            	Authentication = this.Authentication,
            	UseSubmissionPort = this.UseSubmissionPort,
            	LocalEndPoint = new IPEndPoint(hostname, this.LocalEndPoint.Port),
            	RemoteEndPoint = new IPEndPoint(this.RemoteEndPoint.HostNameOrAddress, this.RemoteEndPoint.Port),
            	Proxy = new Proxy() {
            		Password = this.Proxy.Password,
            		RemoteEndPoint = new IPEndPoint(Proxy.RemoteEndPoint.HostNameOrAddress, Proxy.RemoteEndPoint.Port),
            		Type = this.Proxy.Type,
            		Username = this.Proxy.Username
            	},
            	Security = new MailSecurity() {
            		Encrypt = this.Security.Encrypt,
            		TargetHost = this.Security.TargetHost,
            		CheckCertificateRevocation = this.Security.CheckCertificateRevocation,
            		Certificates = certs,
            		Protocols = this.Security.Protocols,
            		SelectionCallback = this.Security.SelectionCallback,
            		ValidationCallback = this.Security.ValidationCallback
            	}
            };
        }

        /// <summary>
        /// Gets or sets a value to indicate whether the SMTP server uses the SMTP submission port (587) or traditional SMTP server port (25).
        /// </summary>
        [Description("Gets or sets a value to indicate whether the SMTP server uses the SMTP submission port (587) or traditional SMTP server port (25)."),
        DefaultValue(true)]
        public bool UseSubmissionPort { get; set; }
    }
}
