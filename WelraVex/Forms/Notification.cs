using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Utils;

namespace WelraVex.Forms
{
    /// <summary>
    /// Shows the user's pending notices (the trial's state, an available update) as a bar across the
    /// top of a dialog while it is open. It is created with the dialog; NotifyOfEvents, once the
    /// dialog's controls exist, shows the bar or refreshes it (e.g. after a licence key import).
    /// </summary>
    internal class Notification
    {
        private readonly Form _owner;
        private Panel _bar;

        public Notification(Form owner)
        {
            _owner = owner.ThrowIfNull(nameof(owner));
        }

        public void NotifyOfEvents()
        {
            var notices = GetPendingNotices();
            RemoveBar();
            if (notices.Count > 0)
                ShowBar(string.Join(Environment.NewLine, notices));
        }

        private static List<string> GetPendingNotices()
        {
            var notices = new List<string>();
            try
            {
                var licenseText = ExpirationFunctions.LicenseExpirationText();
                if (!string.IsNullOrEmpty(licenseText))
                    notices.Add(licenseText);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "notification-license");
            }
            if (UpdateCheck.UpdateStatus == UpdateCheck.UpdateStatus_Type.Available)
                notices.Add("A new version of WelraVex is available at " + Common.UpdateDownloadUrl);
            return notices;
        }

        private void ShowBar(string text)
        {
            var message = new LinkLabel
            {
                Text = text,
                Dock = DockStyle.Fill,
                LinkBehavior = LinkBehavior.HoverUnderline,
            };
            message.Links.Clear();
            // Every address in the text is a link.
            foreach (Match url in Regex.Matches(text, @"https?://[^\s]+[^\s.,]"))
                message.Links.Add(url.Index, url.Length, url.Value);
            message.LinkClicked += (s, e) =>
            {
                try
                {
                    Common.OpenUrl(((string)e.Link.LinkData).AppendGaTracking("Notification", "Link"));
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "Notification.LinkClicked");
                }
            };
            var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 24, FlatStyle = FlatStyle.Flat, TabStop = false };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => RemoveBar();

            var height = TextRenderer.MeasureText(text, _owner.Font, new Size(Math.Max(_owner.ClientSize.Width - 40, 100), 0), TextFormatFlags.WordBreak).Height + 10;
            _bar = new Panel { Dock = DockStyle.Top, Height = height, Padding = new Padding(6, 5, 0, 0), BackColor = SystemColors.Info, ForeColor = SystemColors.InfoText };
            _bar.Controls.Add(message);
            _bar.Controls.Add(close);
            MakeRoom(height);
            // Added last, so it is docked first and sits above every other docked control.
            _owner.Controls.Add(_bar);
        }

        private void RemoveBar()
        {
            if (_bar == null)
                return;
            var height = _bar.Height;
            _owner.Controls.Remove(_bar);
            _bar.Dispose();
            _bar = null;
            MakeRoom(-height);
        }

        /// <summary>
        /// Grows the dialog by the bar's height and moves the controls that hang from its top edge down
        /// by as much, so nothing ends up under the bar (a negative height undoes it). Docked controls
        /// and controls that hang from the bottom edge follow by themselves.
        /// </summary>
        private void MakeRoom(int height)
        {
            var topAnchored = _owner.Controls.Cast<Control>().Where(x => x.Dock == DockStyle.None && x.Anchor.HasFlag(AnchorStyles.Top)).ToList();
            if (height < 0)
                _owner.Height += height;
            foreach (var control in topAnchored)
                control.SetBounds(control.Left, control.Top + height, control.Width, control.Anchor.HasFlag(AnchorStyles.Bottom) ? control.Height - height : control.Height);
            if (height > 0)
                _owner.Height += height;
        }
    }
}
