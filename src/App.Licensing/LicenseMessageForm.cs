/*
 * Builds a fixed-size dialog whose single top-down FlowLayoutPanel stacks an optional system icon,
 * the message, optional trial and purchase links and an OK button. The form auto-sizes to that
 * panel, so each added control grows the dialog without explicit layout. Both link URLs carry the
 * configuration string as a query parameter.
 */
namespace App.Licensing
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The dialog that shows a licensing message, with links to the trial and purchase pages.
    /// </summary>
    internal class LicenseMessageForm : Form
    {
        private readonly FlowLayoutPanel panel = new FlowLayoutPanel();

        internal LicenseMessageForm(string message, MessageBoxIcon icon, string configuration, bool showTrialLink, bool showPurchaseLink)
        {
            Text = Briderix.Common.LicenseManager.GetProductName();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.Padding = new Padding(12);
            Controls.Add(panel);

            Icon image = GetIcon(icon);
            if (image != null)
            {
                panel.Controls.Add(new PictureBox { Image = image.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
            }
            // A MaximumSize of width 480 and height 0 wraps the message at 480 pixels and leaves
            // its height unbounded.
            panel.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(480, 0) });
            if (showTrialLink)
            {
                AddLink("Download Trial", GetTrialUrl(configuration));
            }
            if (showPurchaseLink)
            {
                AddLink("Purchase License", GetPurchaseUrl(configuration));
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            panel.Controls.Add(ok);
            // Making OK the AcceptButton lets Enter close the dialog with DialogResult.OK.
            AcceptButton = ok;
        }

        internal static string GetTrialUrl(string configuration)
        {
            // A null configuration becomes an empty value, and EscapeDataString percent-encodes
            // the rest, so "a b&c" is sent as "a%20b%26c".
            return "http://www.vendor.example/Trial?configuration=" + Uri.EscapeDataString(configuration ?? string.Empty);
        }

        internal static string GetPurchaseUrl(string configuration)
        {
            return "http://www.vendor.example/Purchase?configuration=" + Uri.EscapeDataString(configuration ?? string.Empty);
        }

        private void AddLink(string text, string url)
        {
            LinkLabel link = new LinkLabel { Text = text, AutoSize = true };
            // The anonymous handler captures url, so each link opens its own address when clicked.
            link.LinkClicked += delegate { Process.Start(url); };
            panel.Controls.Add(link);
        }

        /// <summary>
        /// MessageBoxIcon.Error, Stop, Warning and Information share values with Hand, Exclamation
        /// and Asterisk, so they map here too. None gives null, and then no picture is added.
        /// </summary>
        private static Icon GetIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Hand:
                    return SystemIcons.Error;
                case MessageBoxIcon.Exclamation:
                    return SystemIcons.Warning;
                case MessageBoxIcon.Asterisk:
                    return SystemIcons.Information;
                case MessageBoxIcon.Question:
                    return SystemIcons.Question;
                default:
                    return null;
            }
        }
    }
}
