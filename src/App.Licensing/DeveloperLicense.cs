/*
 * Loads the developer licence key from a file named after an assembly under the common application
 * data folder, such as Briderix\Foo.lic for an assembly named Foo. The key is validated through
 * ProductLicense before it is kept.
 */
namespace App.Licensing
{
    using Briderix.Mail;
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// The developer licence installed on this machine, in the file that FindDeveloperLicensePath names.
    /// </summary>
    internal class DeveloperLicense
    {
        internal DeveloperLicense(Assembly assembly)
        {
            string path = GetPath(assembly);
            if (!File.Exists(path))
            {
                throw new LicenseNotFoundException(path);
            }
            string key;
            try
            {
                key = File.ReadAllText(path).Trim();
            }
            catch (Exception ex)
            {
                throw new LicenseBadDeveloperFileException(path, ex);
            }
            // The ProductLicense object is built only to validate the key. Its exceptions pass to
            // the caller, and LicenseKey is set only if it returns.
            new ProductLicense(key);
            LicenseKey = key;
        }

        internal string LicenseKey { get; private set; }

        internal static string FindDeveloperLicensePath()
        {
            try
            {
                return GetPath(Assembly.GetExecutingAssembly());
            }
            catch
            {
                // Any exception raised while building the path yields an empty string instead of
                // propagating.
                return string.Empty;
            }
        }

        private static string GetPath(Assembly assembly)
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Briderix"), assembly.GetName().Name + ".lic");
        }
    }
}
