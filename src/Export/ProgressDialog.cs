/*
 * Shows a progress bar and a status label that a long-running loop on the UI thread updates
 * through UpdateProgress or SetMessage. Both methods pump pending window messages, so the Cancel
 * button stays clickable while the loop runs, and the loop polls IsCancellationRequested to stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VELLERIX.Export
{
    /// <summary>
    /// Simple progress dialog with cancel support.
    /// </summary>
    internal class ProgressDialog : Form
    {
        private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Continuous, Margin = new Padding(20) };
        private readonly Label _label     = new Label       { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button _btnCancel = new Button      { Dock = DockStyle.Bottom, Text = "Cancel", Height = 56, Margin = new Padding(70) };
        /// <summary>
        /// Set to true by the Cancel click handler and read by the working loop; volatile so the
        /// loop sees the write without locking.
        /// </summary>
        public volatile bool IsCancellationRequested;

        public ProgressDialog(string title, int max)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Padding = new Padding(10);
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Width = 840; // wider so buttons fit nicely
            Height = 240; // a bit taller for comfortable buttons
            Controls.Add(_btnCancel);
            Controls.Add(_label);
            // The last control added is docked first, so the bar takes the very top and the label
            // sits under it.
            Controls.Add(_bar);

            // A max of 0 or less becomes 1, so the bar's range is never empty.
            _bar.Minimum = 0; _bar.Maximum = Math.Max(1, max);
            _btnCancel.Click += (s, e) => { IsCancellationRequested = true; _btnCancel.Enabled = false; _btnCancel.Text = "Cancelling…"; };
        }

        public void UpdateProgress(int current, int total, string extra = null)
        {
            if (current < 0) current = 0;
            if (total <= 0) total = 1;
            if (current > total) current = total;
            _bar.Value = Math.Min(_bar.Maximum, current);
            // Inputs are clamped first, so 1 of 3 gives Round(33.3) = 33%, and -5 of 0 becomes 0
            // of 1, which shows 0%.
            var pct = (int)Math.Round(100.0 * current / Math.Max(1, total));
            _label.Text = $"Clashes: ({pct}%)" + (extra != null ? $"  •  {extra}" : "");
            Application.DoEvents();
        }

        public void SetMessage(string message)
        {
            _label.Text = message;
            Application.DoEvents();
        }
    }
}
