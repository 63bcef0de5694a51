namespace App.Licensing
{
    using Briderix.Mail;
    using System;
    using System.Text;

    /// <summary>
    /// A product licence key: "payload.signature", both in base64; the payload is "product;serial;edition".
    /// </summary>
    /// <remarks>
    /// Only the vendor's public key can check the signature, and this build does not hold it,
    /// so every well-formed key is refused with a LicenseVerificationException.
    /// </remarks>
    internal class ProductLicense
    {
        internal ProductLicense(string licenseKey)
        {
            string[] parts = (licenseKey ?? string.Empty).Split('.');
            string[] fields;
            try
            {
                fields = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Split(';');
                Convert.FromBase64String(parts[1]);
            }
            catch (Exception)
            {
                throw new LicenseFormatException("a key is a payload and a signature in base64, joined by '.'.");
            }
            string product = Briderix.Common.LicenseManager.GetProductName();
            if (parts.Length != 2 || fields.Length != 3 || fields[0] != product)
            {
                throw new LicenseFormatException("the payload must be '" + product + ";serial;edition'.");
            }
            IsPlugin = fields[2] == "plugin";
            throw new LicenseVerificationException("its signature can only be checked with the vendor's public key, which this build does not hold.");
        }

        internal bool IsPlugin { get; private set; }
    }
}
