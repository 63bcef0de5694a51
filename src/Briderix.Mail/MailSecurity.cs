using System;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Mail
{
    /// <summary>
    /// Defines security settings for mail sessions.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class MailSecurity : ClientSecurity
    {
        /// <summary>
        /// Backing field for Encrypt, which MailSession.Clone copies into the new security object.
        /// </summary>
        private Encrypt encrypt;

        /// <summary>
        /// Gets or sets the message encryption to use.
        /// </summary>
        [DefaultValue(Encrypt.None)]
        public Encrypt Encrypt
        {
            get { return encrypt; }
            set { encrypt = value; }
        }
    }
}
