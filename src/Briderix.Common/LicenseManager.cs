/*
 * Decides whether the component library may run in the current process and, when it may not,
 * reports why through the event log, a dialog or a browser alert. CheckLicense is the entry point.
 * At design time it approves the host and may store a key in the license context, write a
 * per-application COM license file or start a reminder. At run time it detects the host
 * environment, searches embedded .licenses resources for a key and validates it. Keys are either
 * developer license keys or trial keys made of "T" plus expiry ticks, created by CreateLicenseKey
 * from an installed developer license or an encrypted registry trial start date. The static
 * LicenseValidated flag skips later runtime checks once a key passes, and lastMessageTime
 * throttles repeated visible reports.
 */
namespace Briderix.Common
{
    using App.Licensing;
    using Briderix.Mail;
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Holds only static members, and the private constructor keeps it from being instantiated; the
    /// nested binder and Environment enum are used only inside it.
    /// </summary>
    internal class LicenseManager
    {
        /// <summary>
        /// Text the reminder timer reports on each tick; it is set once in StartComLicenseReminder.
        /// </summary>
        private static string reminderMessage;
        /// <summary>
        /// WinForms timer driving the repeating COM license reminder; it is created only when a
        /// design-time check finds neither a COM license file nor a developer license.
        /// </summary>
        private static Timer reminderTimer;
        /// <summary>
        /// Time the last dialog or web alert was shown; it starts at DateTime.MinValue, so the
        /// first ReportMessage always passes the five-minute throttle.
        /// </summary>
        private static DateTime lastMessageTime;

        static LicenseManager()
        {
            // Runtime checks repeat until a key validates, so keeping this false at type load
            // means the first CheckLicense call in each AppDomain always validates.
            LicenseValidated = false;
        }

        private LicenseManager()
        {
        }

        /// <summary>
        /// Called with the component type being licensed. Design-time calls always take the
        /// design-time path, while runtime calls are skipped once LicenseValidated is true, so a
        /// successful validation costs one search per AppDomain.
        /// </summary>
        internal static void CheckLicense(Type type)
        {
            if (System.ComponentModel.LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                CheckDesignTimeLicense(type);
            }
            else if (!LicenseValidated)
            {
                CheckRuntimeLicense(type);
            }
        }

        /// <summary>
        /// Every path returns true, so design-time use is never refused here. The effect lies in
        /// side effects: storing a key in the license context, writing a COM license file, or
        /// starting a reminder.
        /// </summary>
        private static bool CheckDesignTimeLicense(Type type)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // When a loaded assembly's full name starts with "lc,", a key is created and saved
                // into the current license context so it can be embedded; CreateLicenseKey throws
                // if neither a developer license nor an active trial exists.
                if (assembly.FullName.StartsWith("lc,", StringComparison.OrdinalIgnoreCase))
                {
                    SaveLicenseKeyToContext();
                    return true;
                }
            }
            // Hosts recognised by process name are accepted with no further checks; any other
            // design-time host falls through to the COM license handling below.
            if (Process.GetCurrentProcess().ProcessName.Equals("devenv", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (Process.GetCurrentProcess().ProcessName.Equals("vb6", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (Process.GetCurrentProcess().ProcessName.Equals("vwdexpress", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (Process.GetCurrentProcess().ProcessName.Equals("vbexpress", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A matching, valid COM license file beside the host executable settles the check.
            if (CheckComLicenseFile(type))
            {
                return true;
            }
            // With a developer license, a fresh COM license file is generated for the host so
            // later runs find it; otherwise the reminder tells the user how to generate one.
            if (IsDeveloperLicenseInstalled())
            {
                SaveRuntimeLicense(Process.GetCurrentProcess().MainModule.FileName);
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(Thankyou);
                // The message names the expected license file and the command line that produces
                // it, built from this assembly's and the host executable's file names.
                builder.Append("COM license file [" + Path.GetFileName(GetComLicenseFilePath()) + "] not found.\r\n\r\nPlease run: <BriderixComLC.exe " + Path.GetFileName(GetAssemblyPath(Assembly.GetExecutingAssembly())) + " " + Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName) + ">\r\nand deploy the generated license file with your application.\r\n\r\nTrial licenses are valid for 7 days.");
                StartComLicenseReminder(builder.ToString());
            }
            return true;
        }

        /// <summary>
        /// Scans loaded assemblies in load order and returns on the first name prefix that matches,
        /// checking the categories in the order written for each assembly; if nothing matches, the
        /// process counts as a plain application run. For example, the first assembly starting with
        /// "webdev.webhost" yields WebDev unless an earlier-loaded assembly matched another prefix.
        /// </summary>
        private static Environment DetectEnvironment()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.StartsWith("vshost", StringComparison.OrdinalIgnoreCase))
                {
                    return Environment.AppDev;
                }
                if (assembly.FullName.StartsWith("webdev.webhost", StringComparison.OrdinalIgnoreCase))
                {
                    return Environment.WebDev;
                }
                if (assembly.FullName.StartsWith("app_web", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("app_code", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("app_global", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("system.web.services", StringComparison.OrdinalIgnoreCase))
                {
                    return Environment.WebRun;
                }
                if (assembly.FullName.StartsWith("powershell_ise", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("microsoft.powershell.consolehost", StringComparison.OrdinalIgnoreCase))
                {
                    return Environment.PowerShell;
                }
                if (assembly.FullName.StartsWith("microsoft.visualstudio.qualitytools.", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("nunit.core", StringComparison.OrdinalIgnoreCase))
                {
                    return Environment.Test;
                }
            }
            return Environment.AppRun;
        }

        /// <summary>
        /// Builds a Triple DES encryptor or decryptor from fixed ASCII key and IV bytes; only the
        /// decryptor is requested, by DecryptString for the registry trial date.
        /// </summary>
        private static ICryptoTransform CreateCryptoTransform(bool encrypt)
        {
            ICryptoTransform transform2;
            using (TripleDESCryptoServiceProvider provider =
                new TripleDESCryptoServiceProvider())
            {
                byte[] rgbKey = Encoding.ASCII.GetBytes("KEY-PLACEHOLDER!");
                byte[] rgbIV = Encoding.ASCII.GetBytes("IV-PLACE");
                if (encrypt)
                {
                    transform2 = provider.CreateEncryptor(rgbKey, rgbIV);
                }
                else
                {
                    transform2 = provider.CreateDecryptor(rgbKey, rgbIV);
                }
            }
            return transform2;
        }

        /// <summary>
        /// Base64-decodes the input, decrypts it with a single Read and returns the bytes read as
        /// ASCII text. The buffer is sized to the Base64 length, which is always at least the
        /// decoded byte count.
        /// </summary>
        private static string DecryptString(string encrypted)
        {
            ICryptoTransform provider = CreateCryptoTransform(false);
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encrypted)))
            {
                CryptoStream stream2 = new CryptoStream(stream, provider, CryptoStreamMode.Read);
                byte[] buffer2 = new byte[encrypted.Length];
                int cb = stream2.Read(buffer2, 0, buffer2.Length);
                return Encoding.ASCII.GetString(buffer2, 0, cb);
            }
        }

        /// <summary>
        /// Reads the encrypted start date stored under the product name, first under the plain
        /// registry path and then under Wow6432Node, decrypts it and parses it as invariant-culture
        /// ticks. When no value exists or anything fails, it returns a DateTime of zero ticks,
        /// which callers treat as not installed.
        /// </summary>
        private static DateTime GetTrialStartDate()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Briderix\\PowerTCP\\License");
                string str = null;
                if (key != null)
                {
                    str = key.GetValue(GetProductName()) as string;
                    key.Close();
                }
                if (str == null)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Briderix\\PowerTCP\\License");
                    str = key.GetValue(GetProductName()) as string;
                    key.Close();
                }
                if (str == null)
                {
                    return new DateTime(0L);
                }
                string s = DecryptString(str);
                return new DateTime(Convert.ToInt64(s, (IFormatProvider)CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return new DateTime(0L);
            }
        }

        /// <summary>
        /// Stores the key under the EmbeddedLicense type, so a later runtime search by
        /// ReadLicenseKeyFromStream, which matches entries containing that type's full name, finds
        /// it.
        /// </summary>
        private static void SaveLicenseKeyToContext()
        {
            System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(EmbeddedLicense),
                                                                                   CreateLicenseKey());
        }

        private static void CheckRuntimeLicense(Type type)
        {
            // foundElsewhere reports whether the key came from an assembly other than the entry
            // assembly, and sourceName names the assembly searched; both feed the validation
            // messages.
            Environment environment = DetectEnvironment();
            bool flag = false;
            string str = string.Empty;
            string licenseKey = FindLicenseKey(type, environment, ref flag, ref str);
            ValidateLicenseKey(licenseKey, type, environment, flag, str);
        }

        /// <summary>
        /// Reads each .licenses resource of the assembly and returns the first key found.
        /// sourceName is set to the assembly file name before each read, so it can change even when
        /// null is returned. Any exception, such as a resource that fails to deserialize, ends the
        /// search in this assembly with null.
        /// </summary>
        private static string FindLicenseKeyInAssembly(Type type, Assembly assembly, ref string sourceName)
        {
            try
            {
                FileInfo info = new FileInfo(GetAssemblyPath(assembly));
                List<Stream> list = GetLicenseStreams(info.Name, assembly);
                foreach (Stream item in list)
                {
                    sourceName = info.Name;
                    string str = ReadLicenseKeyFromStream(type, info.Name, item);
                    if (str != null)
                    {
                        return str;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the key from the first loaded assembly that has one, in AppDomain load order.
        /// </summary>
        private static string FindLicenseKeyInLoadedAssemblies(Type type, ref string sourceName)
        {
            foreach (Assembly current in AppDomain.CurrentDomain.GetAssemblies())
            {
                string str = FindLicenseKeyInAssembly(type, current, ref sourceName);
                if (str != null)
                {
                    return str;
                }
            }
            return null;
        }

        /// <summary>
        /// Reports the message once immediately and then every minute. Each tick writes an event
        /// log entry, but ReportMessage's five-minute throttle limits how often dialogs appear.
        /// </summary>
        private static void StartComLicenseReminder(string message)
        {
            reminderMessage = message;
            reminderTimer = new Timer();
            reminderTimer.Tick += new EventHandler(ReminderTimer_Tick);
            reminderTimer.Interval = 60000;
            // Called directly instead of Start, because the tick handler both reports and starts
            // the timer.
            ReminderTimer_Tick(null, null);
        }

        private static void ReminderTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer while a modal dialog is open keeps further ticks from piling up;
            // the interval restarts only after the dialog closes.
            reminderTimer.Stop();
            ReportMessage(reminderMessage, Environment.Com, EventLogEntryType.Error, true, true);
            reminderTimer.Start();
        }

        /// <summary>
        /// Validates the COM license file beside the host process, in the format SaveRuntimeLicense
        /// writes: a description line, the Base64 SHA-1 of the first 50000 bytes of the host
        /// executable, and the license key. A hash mismatch, or a key that fails validation,
        /// deletes the file and returns false. A missing or unreadable file returns false.
        /// </summary>
        private static bool CheckComLicenseFile(Type type)
        {
            string licenseKey;
            try
            {
                SHA1 sha;
                using (StreamReader reader =
                    new StreamReader(new FileStream(GetComLicenseFilePath(), FileMode.Open)))
                {
                    using (BinaryReader reader2 =
                        new BinaryReader(new FileStream(Process.GetCurrentProcess().MainModule.FileName, FileMode.Open,
                                                        FileAccess.Read)))
                    {
                        using (sha = new SHA1CryptoServiceProvider())
                        {
                            // Only the first 50000 bytes are hashed, so the file is tied to that
                            // prefix of the executable; a change there invalidates the file.
                            byte[] buffer = sha.ComputeHash(reader2.ReadBytes(50000));
                            // The description line is skipped; only the hash and key lines are
                            // used.
                            reader.ReadLine();
                            byte[] buffer2 = Convert.FromBase64String(reader.ReadLine());
                            licenseKey = reader.ReadLine();
                            for (int index = 0; index < buffer.Length; index++)
                            {
                                if (buffer[index] != buffer2[index])
                                {
                                    File.Delete(GetComLicenseFilePath());
                                    StringBuilder builder = new StringBuilder();
                                    builder.Append("COM license file [" + Path.GetFileName(GetComLicenseFilePath()) +
                                                   "] out of date.\r\n\r\nIt has been removed.");
                                    ReportMessage(builder.ToString(), Environment.Com, EventLogEntryType.Information, true, true);
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            try
            {
                // Validated as a Com environment with foundElsewhere false; an out-of-range trial
                // key throws here, which deletes the file.
                ValidateLicenseKey(licenseKey, type, Environment.Com, false,
                  Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
                return true;
            }
            catch
            {
                File.Delete(GetComLicenseFilePath());
                return false;
            }
        }

        /// <summary>
        /// Writes a COM license file for the given executable and returns its path. The description
        /// line says trial when the key has the "T" prefix that CreateLicenseKey gives trial keys,
        /// and runtime otherwise.
        /// </summary>
        private static string SaveRuntimeLicense(string appPath)
        {
            using (SHA1 sha = new SHA1CryptoServiceProvider())
            {
                using (BinaryReader reader = new BinaryReader((Stream)new FileStream(appPath, FileMode.Open, FileAccess.Read)))
                {
                    byte[] hash = sha.ComputeHash(reader.ReadBytes(50000));
                    using (StreamWriter writer = new StreamWriter((Stream)new FileStream(GetComLicenseFilePath(appPath), FileMode.Create)))
                    {
                        string str = CreateLicenseKey();
                        if (str.StartsWith("T", StringComparison.Ordinal))
                        {
                            writer.WriteLine(GetProductName() + " COM interface trial license for " + Path.GetFileName(appPath));
                        }
                        else
                        {
                            writer.WriteLine(GetProductName() + " COM interface runtime license for " + Path.GetFileName(appPath));
                        }
                        writer.WriteLine(Convert.ToBase64String(hash));
                        writer.WriteLine(str);
                        return GetComLicenseFilePath(appPath);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the license path from the host's directory, this assembly's file name and the
        /// process name. For example, Lib.dll in a process named host running from C:\app gives
        /// C:\app\Lib.host.license, since ChangeExtension replaces ".dll".
        /// </summary>
        private static string GetComLicenseFilePath()
        {
            string directoryName = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string processName = Process.GetCurrentProcess().ProcessName;
            string fileName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            string licensePath = Path.ChangeExtension(directoryName + @"\" + fileName, processName + ".license");

            return licensePath;
        }

        /// <summary>
        /// Same naming as the other overload, but from an explicit executable path. C:\app\host.exe
        /// with Lib.dll gives C:\app\Lib.host.license, so both overloads agree for the running
        /// host.
        /// </summary>
        private static string GetComLicenseFilePath(string appPath)
        {
            string processName = Path.GetFileNameWithoutExtension(appPath);
            string fileName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            string licensePath = Path.ChangeExtension(Path.GetDirectoryName(appPath) + @"\" + fileName, processName + ".license");

            return licensePath;
        }

        /// <summary>
        /// A compiled .licenses resource deserializes to an object array whose second element is a
        /// Hashtable keyed by licensed type names. The value whose key contains EmbeddedLicense's
        /// full name is returned. The result is null when no entry matches, and the method throws
        /// when the second element is not a Hashtable.
        /// </summary>
        private static string ReadLicenseKeyFromStream(Type type, string sourceName, Stream stream)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // The binder rejects any type outside mscorlib, so only core types can come out of the
            // resource.
            formatter.Binder = new LicenseStreamBinder();
            object[] contents = formatter.Deserialize(stream) as object[];
            if (!(contents[1] is Hashtable))
            {
                throw new LicenseException(type, null, "Serialized license is not a Hashtable.");
            }
            Hashtable hashtable = contents[1] as Hashtable;
            foreach (string text2 in hashtable.Keys)
            {
                if (text2.Contains(typeof(Briderix.Mail.EmbeddedLicense).FullName))
                {
                    return (hashtable[text2] as string);
                }
            }
            return null;
        }

        /// <summary>
        /// Looks in the entry assembly first. For web, test and PowerShell hosts it then searches
        /// all loaded assemblies without setting foundElsewhere. For any other host, a key found
        /// only in another loaded assembly sets foundElsewhere, which makes ValidateLicenseKey
        /// require a plugin license.
        /// </summary>
        private static string FindLicenseKey(Type type, Environment environment, ref bool foundElsewhere, ref string sourceName)
        {
            string licenseAssemblyFilename = null;
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                licenseAssemblyFilename = FindLicenseKeyInAssembly(type, entryAssembly, ref sourceName);
            }
            if (licenseAssemblyFilename == null)
            {
                switch (environment)
                {
                    case Environment.WebDev:
                    case Environment.WebRun:
                    case Environment.Test:
                    case Environment.PowerShell:
                        licenseAssemblyFilename = FindLicenseKeyInLoadedAssemblies(type, ref sourceName);
                        break;
                }
            }
            if (licenseAssemblyFilename == null)
            {
                licenseAssemblyFilename = FindLicenseKeyInLoadedAssemblies(type, ref sourceName);
                if (licenseAssemblyFilename != null)
                {
                    foundElsewhere = true;
                }
            }
            return licenseAssemblyFilename;
        }

        /// <summary>
        /// Every message goes to the event log. Dialogs or web alerts appear at most once every
        /// five minutes per process, and never where IsServiceProcess detects a service. The entry
        /// type picks the icon: Error gives Hand, Warning gives Exclamation, and anything else
        /// gives Asterisk.
        /// </summary>
        private static void ReportMessage(string message, Environment environment, EventLogEntryType entryType, bool showTrialLink, bool showPurchaseLink)
        {
            WriteEventLog(message, entryType);
            // lastMessageTime is shared by all callers, so a recently shown message also
            // suppresses the visible form of a different one.
            TimeSpan span = DateTime.Now.Subtract(lastMessageTime);
            if (span.TotalMinutes > 5.0)
            {
                lastMessageTime = DateTime.Now;
                if (environment == Environment.WebRun)
                {
                    WriteWebAlert(message);
                }
                else if (!IsServiceProcess())
                {
                    if (entryType == EventLogEntryType.Error)
                    {
                        ShowLicenseMessage(message, MessageBoxIcon.Hand, showTrialLink, showPurchaseLink);
                    }
                    else if (entryType == EventLogEntryType.Warning)
                    {
                        ShowLicenseMessage(message, MessageBoxIcon.Exclamation, showTrialLink, showPurchaseLink);
                    }
                    else
                    {
                        ShowLicenseMessage(message, MessageBoxIcon.Asterisk, showTrialLink, showPurchaseLink);
                    }
                }
            }
        }

        /// <summary>
        /// Any loaded assembly whose name starts with the service-process or web-services prefix
        /// marks the process as non-interactive, which suppresses dialogs.
        /// </summary>
        private static bool IsServiceProcess()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.StartsWith("system.serviceprocess", StringComparison.OrdinalIgnoreCase) ||
                    assembly.FullName.StartsWith("system.web.services", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the HttpContext, HttpRequest and HttpResponse types by assembly-qualified name
        /// at run time, then reads Current, Request, Response and Url through reflection. Requests
        /// to .asmx paths get only a warning event log entry; other requests get a script alert
        /// written into the response.
        /// </summary>
        private static void WriteWebAlert(string message)
        {
            Type type = Type.GetType("System.Web.X, System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a".Replace("X", "HttpContext"));
            Type type2 = Type.GetType("System.Web.X, System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a".Replace("X", "HttpRequest"));
            Type type3 = Type.GetType("System.Web.X, System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a".Replace("X", "HttpResponse"));
            object target = type.InvokeMember("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty, null, null, null, CultureInfo.InvariantCulture);
            object obj3 = type.InvokeMember("Request", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
            object obj4 = type.InvokeMember("Response", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
            Uri uri = type2.InvokeMember("Url", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, obj3, null, CultureInfo.InvariantCulture) as Uri;
            if (uri.AbsolutePath.IndexOf(".asmx", StringComparison.OrdinalIgnoreCase) != -1)
            {
                WriteEventLog(message, EventLogEntryType.Warning);
            }
            else
            {
                // Single quotes are escaped and each CRLF becomes a literal backslash escape, so
                // the message stays one JavaScript string literal; for example, it's becomes
                // it\'s.
                object[] arguments = new string[] { "<script language='javascript'>alert('" + message.Replace("'", @"\'").Replace("\r\n", @"\r\n") + "');</script>" };
                type3.InvokeMember("Write", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obj4, arguments, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Tries the component's own event source first and falls back to the runtime's source; if
        /// both fail, the message is dropped so reporting never throws.
        /// </summary>
        private static void WriteEventLog(string message, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry("Briderix Components", message, entryType);
            }
            catch
            {
                try
                {
                    EventLog.WriteEntry(".NET Runtime", message, entryType, 0x3e8);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows the modal message form, with trial and purchase links chosen by the two flags; any
        /// failure, such as no usable UI, is swallowed.
        /// </summary>
        private static void ShowLicenseMessage(string message, MessageBoxIcon icon, bool showTrialLink, bool showPurchaseLink)
        {
            try
            {
                LicenseMessageForm box = new LicenseMessageForm(message, icon, GetConfiguration(), showTrialLink, showPurchaseLink);
                box.ShowDialog(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the installed developer license key when the DeveloperLicense constructor
        /// succeeds. Otherwise it falls back to the development trial. A missing or future registry
        /// date throws, and more than 30 elapsed days throws. Otherwise it returns a 7-day runtime
        /// trial key of "T" followed by the expiry ticks.
        /// </summary>
        private static string CreateLicenseKey()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Thankyou);
            try
            {
                DeveloperLicense key = new DeveloperLicense(Assembly.GetExecutingAssembly());
                builder.Append("License key added as a licensed resource on " +
                               DateTime.Now.ToString() + ".");
                WriteEventLog(builder.ToString(), EventLogEntryType.Information);
                return key.LicenseKey;
            }
            catch
            {
                DateTime time2 = GetTrialStartDate();
                DateTime time1 = DateTime.Now;
                TimeSpan span = time1.Subtract(time2);
                // Zero ticks means GetTrialStartDate found no usable date, and a negative span
                // means the start date lies in the future; both are treated as not installed.
                if ((time2.Ticks == 0L) || (span.TotalDays < 0.0))
                {
                    string s = "This product is not currently installed, a free trial can be downloaded";
                    builder.AppendLine();
                    builder.Append(s);
                    builder.AppendLine(" using the 'Download Trial' link below.");
                    builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                    ShowLicenseMessage(builder.ToString(), MessageBoxIcon.Hand, true, true);
                    throw new BriderixLicenseException(s + " from: " + LicenseMessageForm.GetTrialUrl(GetConfiguration()));
                }
                if (span.TotalDays > 30.0)
                {
                    builder.Append("Your 30-day trial development period has expired.");
                    builder.AppendLine();
                    builder.AppendLine();
                    builder.AppendLine("A development license is required to continue using this product and can be purchased using the 'Purchase License' link below.");
                    builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                    ShowLicenseMessage(builder.ToString(), MessageBoxIcon.Hand, false, true);
                    WriteEventLog(builder.ToString(), EventLogEntryType.Information);
                    throw new BriderixLicenseException("Your 30-day trial development period has expired. A development license is required to continue using this product and can be purchased from: " + LicenseMessageForm.GetPurchaseUrl(GetConfiguration()) + "\r\n" + "\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                }
                // The cast truncates, so 12.7 elapsed days gives 30 - 12 = 18 days remaining.
                string str2 = "\r\nYour trial development period has " + (30 - ((int)span.TotalDays)).ToString() +
                              " day(s) remaining. A 7-day trial runtime license has been embedded into your compiled application.";
                builder.AppendLine(str2);
                if (GetProductName() == "PowerWEB LiveControls for ASP.NET")
                {
                    builder.AppendLine(
                        "\r\nTo prevent this message from appearing for each type of LiveControl in the project, you may remove all but one of the LiveControls entries in the project's licenses.licx file.");
                }

                builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                ShowLicenseMessage(builder.ToString(), MessageBoxIcon.Asterisk, false, true);
                builder = new StringBuilder();
                builder.Append(Thankyou);
                builder.AppendLine("A 7-day trial runtime license was activated on " + DateTime.Now.ToString() + ".");
                builder.AppendLine("It will expire on " + DateTime.Now.AddDays(7.0).ToString() + ".");
                builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                WriteEventLog(builder.ToString(), EventLogEntryType.Information);
                // ValidateLicenseKey and SaveRuntimeLicense recognise trial keys by the T prefix;
                // the rest parses back with Convert.ToInt64 into the expiry DateTime.
                return ("T" + DateTime.Now.AddDays(7.0).Ticks.ToString());
            }
        }

        /// <summary>
        /// Greeting prefix shared by the user-facing messages.
        /// </summary>
        private static string Thankyou
        {
            get { return "Thank you for using " + GetProductName() + ". "; }
        }

        /// <summary>
        /// Building a DeveloperLicense for this assembly throws when none is installed, so success
        /// alone answers the question; the instance is discarded.
        /// </summary>
        private static bool IsDeveloperLicenseInstalled()
        {
            try
            {
                DeveloperLicense key = new DeveloperLicense(Assembly.GetExecutingAssembly());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the rules to a key or its absence and sets LicenseValidated when use may
        /// continue without rechecking. Failures throw LicenseException, BriderixLicenseException,
        /// LicensePluginException or PlatformNotSupportedException. It handles three shapes: null,
        /// a T-prefixed trial key, and anything else, which is parsed as a ProductLicense.
        /// </summary>
        private static void ValidateLicenseKey(string licenseKey, Type type, Environment environment, bool foundElsewhere, string sourceName)
        {
            string str2;
            if (licenseKey == null)
            {
                switch (environment)
                {
                    // A COM host without a key is allowed but not marked validated, so every call
                    // rechecks.
                    case Environment.Com:
                        return;

                    // Without a key and without a developer license, PowerShell runs on the
                    // development trial; with a developer license it returns silently. Either way
                    // LicenseValidated stays false.
                    case Environment.PowerShell:
                        if (!IsDeveloperLicenseInstalled())
                        {
                            StringBuilder builder = new StringBuilder();
                            DateTime time = new DateTime();
                            try
                            {
                                time = GetTrialStartDate();
                            }
                            catch (Exception exception)
                            {
                                builder.Append("The trial key is corrupt or missing. Please install or reinstall ");
                                builder.Append(GetProductName());
                                builder.Append(".\r\n\r\nIf this error persists, please contact us at support@vendor.example or 555.010.0100.");
                                builder.Append("\r\n\r\nException: ");
                                builder.Append(exception.Message);
                                ShowLicenseMessage(builder.ToString(), MessageBoxIcon.Hand, true, true);
                                throw new LicenseException(type, null, builder.ToString());
                            }
                            DateTime time2 = DateTime.Now;
                            TimeSpan span = time2.Subtract(time);
                            // Same limits as the trial in CreateLicenseKey, but this branch throws
                            // without showing the dialog first.
                            if ((time.Ticks == 0L) || (span.TotalDays < 0.0))
                            {
                                string str3 = "This product is not currently installed, a free trial can be downloaded";
                                builder.AppendLine();
                                builder.Append(str3);
                                builder.AppendLine(" using the 'Download Trial' link below.");
                                builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                                throw new BriderixLicenseException(str3 + " from: " + LicenseMessageForm.GetTrialUrl(GetConfiguration()));
                            }
                            if (span.TotalDays > 30.0)
                            {
                                builder.Append("Your trial development period has expired.");
                                builder.AppendLine();
                                builder.AppendLine();
                                builder.AppendLine("A development license is required to continue using this product and can be purchased by using the 'Purchase License' link below.");
                                builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                                WriteEventLog(builder.ToString(), EventLogEntryType.Information);
                                throw new BriderixLicenseException("Your trial development period has expired, a development license is required to continue using this product and can be purchased from: " + LicenseMessageForm.GetPurchaseUrl(GetConfiguration()) + "\r\n" + "\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                            }

                            // For example, a trial started 25.4 days ago gives 30 - 25 = 5 day(s)
                            // remaining.
                            str2 = "Your trial development period has " + (30 - ((int)span.TotalDays)).ToString() + " day(s) remaining.";
                            builder.AppendLine(str2);
                            builder.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                            ShowLicenseMessage(builder.ToString(), MessageBoxIcon.Asterisk, false, true);
                            WriteEventLog(builder.ToString(), EventLogEntryType.Information);
                        }
                        return;
                }
                StringBuilder builder2 = new StringBuilder();
                // With a developer license installed, a missing licenses.licx entry is only
                // reported and use continues unvalidated; without one it is fatal.
                if (IsDeveloperLicenseInstalled())
                {
                    builder2.Append("The project's licenses.licx file does not contain an entry for ");
                    builder2.Append(GetProductName());
                    builder2.AppendLine(".");
                    builder2.AppendLine();
                    builder2.AppendLine("Please copy and paste the following line into the project's licenses.licx file: ");
                    // GetLicensesEntryLine wraps the entry in single quotes, which are removed so
                    // the line can be pasted as is.
                    builder2.AppendLine(GetLicensesEntryLine(type).Replace("'", ""));
                    builder2.AppendLine();
                    builder2.Append("Please refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");
                    ReportMessage(builder2.ToString(), environment, EventLogEntryType.Information, false, false);
                }
                else
                {
                    builder2.Append(GetLicensesEntryLine(type));
                    builder2.AppendLine(" does not have an entry in the project's licenses.licx file.");
                    builder2.AppendLine();
                    builder2.Append("If your project does not already include this file, add a new text ");
                    builder2.Append("file named 'licenses.licx' to your project (not the solution) and ");
                    builder2.AppendLine("ensure the 'Build Action' is set to 'Embedded Resource'. ");
                    builder2.AppendLine();
                    builder2.AppendLine("Next, copy and paste the following line into the project's licenses.licx file: ");
                    builder2.AppendLine(GetLicensesEntryLine(type).Replace("'", ""));
                    builder2.AppendLine();
                    builder2.Append("Please refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance");
                    throw new LicenseException(type, null, builder2.ToString());
                }
            }
            else if (licenseKey.StartsWith("T"))
            {
                // The rest of the key is the expiry in ticks, and span2 is the time left until
                // then.
                DateTime time3 = new DateTime(Convert.ToInt64(licenseKey.Substring(1)));
                TimeSpan span2 = time3.Subtract(DateTime.Now);
                // Accepted trial keys expire between zero and eight days ahead. A key already past
                // expiry, or one claiming more than eight days, is treated as expired. A freshly
                // embedded key has just under 7 days left.
                if ((span2.TotalDays < 0.0) || (span2.TotalDays > 8.0))
                {
                    StringBuilder builder3 = new StringBuilder();
                    builder3.AppendLine(Thankyou);
                    builder3.Append("\r\nYour 7-day runtime trial license for this application has expired. ");
                    if (environment == Environment.Com)
                    {
                        builder3.AppendLine("To renew the 7-day runtime trial license, use BriderixComLC.exe to generate a new license file.");
                    }
                    else
                    {
                        builder3.AppendLine("To renew the 7-day runtime trial license you must rebuild the application executable:\r\n" + sourceName);
                    }
                    builder3.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                    ReportMessage(builder3.ToString(), environment, EventLogEntryType.Error, false, true);
                    throw new LicenseException(type, null, builder3.ToString());
                }
                // Days is the whole-day part, so 2.9 days left gives 2 and a warning. In
                // development hosts the key is still marked validated, so the warning is not
                // repeated; elsewhere every call rechecks and warns, subject to the five-minute
                // throttle.
                if (span2.Days < 3)
                {
                    if ((environment == Environment.WebDev) || (environment == Environment.AppDev))
                    {
                        LicenseValidated = true;
                    }
                    StringBuilder builder4 = new StringBuilder();
                    builder4.AppendLine(Thankyou);
                    builder4.AppendLine();
                    builder4.AppendLine("Your 7-day runtime trial license has " + span2.TotalDays.ToString("F1") + " day(s) remaining.");
                    ReportMessage(builder4.ToString(), environment, EventLogEntryType.Warning, false, true);
                }
                else
                {
                    LicenseValidated = true;
                }
            }
            else
            {
                ProductLicense key = new ProductLicense(licenseKey);
                // A product key from an assembly other than the entry assembly needs a plugin
                // license. Without one, the problem is only reported when a developer license is
                // installed, and is fatal otherwise.
                if (foundElsewhere && !key.IsPlugin)
                {
                    StringBuilder builder5 = new StringBuilder();
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    // The message depends on whether an entry assembly exists: with one it points
                    // to that project's licenses.licx file; without one it speaks of distributing
                    // with a developed interface.
                    if (entryAssembly != null)
                    {
                        FileInfo info = new FileInfo(GetAssemblyPath(entryAssembly));
                        builder5.Append("The project for ");
                        builder5.Append(info.Name);
                        builder5.Append(" does not contain a licenses.licx with an entry for ");
                        builder5.Append(GetProductName());
                        builder5.AppendLine(". Please copy and paste the following line into the project's licenses.licx file: ");
                        builder5.AppendLine(GetLicensesEntryLine(type).Replace("'", ""));
                        builder5.AppendLine();
                        builder5.Append("If this is not an option, an Extended Distribution License is required to distribute ");
                        builder5.Append(GetProductName());
                        builder5.Append(" with ");
                        builder5.Append(sourceName);
                        builder5.AppendLine(".");
                        builder5.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                    }
                    else
                    {
                        builder5.Append("The developer license found in ");
                        builder5.Append(sourceName);
                        builder5.Append(" is not an Extended Distribution License, which is required to distribute ");
                        builder5.Append(GetProductName());
                        builder5.AppendLine(" with your developed interface (API).");
                        builder5.Append("\r\nFor licensing or support queries, please contact Briderix at support@vendor.example or 555.010.0100");
                    }
                    if (IsDeveloperLicenseInstalled())
                    {
                        ReportMessage(builder5.ToString(), environment, EventLogEntryType.Information, false, false);
                    }
                    else
                    {
                        throw new LicensePluginException(builder5.ToString());
                    }
                }
                // The CLR check runs only for product keys; trial and missing keys never reach it.
                CheckClrVersion();
                LicenseValidated = true;
            }
        }

        /// <summary>
        /// Accepts only CLR versions 2.0 and 4.0. Only Major and Minor are compared, so 4.0.30319
        /// passes.
        /// </summary>
        private static void CheckClrVersion()
        {
            if (((System.Environment.Version.Major != 2) || (System.Environment.Version.Minor != 0)) &&
                ((System.Environment.Version.Major != 4) || (System.Environment.Version.Minor != 0)))
            {
                string message = GetProductName() + " not compatible with CLR version " + System.Environment.Version.ToString() + ".\r\n\r\nPlease visit www.vendor.example or email sales@vendor.example to obtain the latest version of this product. Subscription holders may upgrade their product by logging into the Briderix Customer Center (www.vendor.example/CustomerCenter) or by calling Briderix at 555.010.0100.";
                throw new PlatformNotSupportedException(message);
            }
        }

        /// <summary>
        /// Builds the licenses.licx entry from the type's full name and this assembly's file name
        /// minus its last four characters. Type N.Widget in Lib.dll gives 'N.Widget, Lib'.
        /// </summary>
        internal static string GetLicensesEntryLine(Type type)
        {
            FileInfo info = new FileInfo(GetAssemblyPath(Assembly.GetExecutingAssembly()));
            return ("'" + type.FullName + ", " + info.Name.Substring(0, info.Name.Length - 4) + "'");
        }

        internal static string GetProductName()
        {
            // The product name appears in messages and is also the registry value name under which
            // the trial start date is read.
            AssemblyProductAttribute attribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
            return attribute.Product;
        }

        internal static string GetProductVersionName()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return (GetProductName() + " " + version.Major + "." + version.Minor);
        }

        /// <summary>
        /// EscapedCodeBase is a file URI, and LocalPath turns it back into a file system path with
        /// escapes removed.
        /// </summary>
        internal static string GetAssemblyPath(Assembly assembly)
        {
            return new Uri(assembly.EscapedCodeBase).LocalPath;
        }

        /// <summary>
        /// Configuration string of this assembly, passed to the message form and to the trial and
        /// purchase URL helpers.
        /// </summary>
        internal static string GetConfiguration()
        {
            AssemblyConfigurationAttribute customAttribute = (AssemblyConfigurationAttribute)(AssemblyConfigurationAttribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyConfigurationAttribute)));
            return (customAttribute.Configuration);
        }

        /// <summary>
        /// Opens a stream for each manifest resource whose name ends in ".licenses"; if listing or
        /// opening fails, the streams gathered so far are returned.
        /// </summary>
        internal static List<Stream> GetLicenseStreams(string name, Assembly assembly)
        {
            List<Stream> list = new List<Stream>();
            try
            {
                foreach (string str in assembly.GetManifestResourceNames())
                {
                    if (str.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(assembly.GetManifestResourceStream(str));
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Hashes the trimmed, upper-cased computer name with the default hash algorithm and packs
        /// the first four hash bytes big-endian into a uint, so bytes 12 34 56 78 (hex) give
        /// 0x12345678. Any failure returns a fixed fallback value.
        /// </summary>
        internal static uint GetMachineHash()
        {
            try
            {
                // Trimming and upper-casing make the hash ignore letter case and surrounding
                // spaces in the name.
                string s = SystemInformation.ComputerName.Trim().ToUpper();
                HashAlgorithm algorithm = HashAlgorithm.Create();
                byte[] hashBytes = algorithm.ComputeHash(Encoding.UTF8.GetBytes(s));

                return (((uint)hashBytes[0] << 0x18) + ((uint)hashBytes[1] << 0x10) +
                        ((uint)hashBytes[2] << 8) + hashBytes[3]);
            }
            catch
            {
                return (uint)0x75bcd15;
            }
        }

        /// <summary>
        /// Shared by all components in the AppDomain: once true, CheckLicense skips runtime
        /// validation for every type.
        /// </summary>
        internal static bool LicenseValidated;

        /// <summary>
        /// Restricts BinaryFormatter to mscorlib types while reading license resources. A null or
        /// other assembly name throws, and returning null leaves binding of an allowed type to the
        /// formatter's default resolution.
        /// </summary>
        private sealed class LicenseStreamBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName == null || !assemblyName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SerializationException("Unexpected type in license resource: " + typeName);
                }
                return null;
            }
        }

        /// <summary>
        /// Host categories. DetectEnvironment yields AppDev, WebDev, WebRun, Test, PowerShell or
        /// AppRun, while the COM license paths pass Com directly.
        /// </summary>
        private enum Environment
        {
            LicDev = 0,
            AppDev = 1,
            AppRun = 2,
            WebDev = 3,
            WebRun = 4,
            Test = 5,
            CompactFramework = 6,
            PowerShell = 7,
            Com = 8
        }
    }
}
