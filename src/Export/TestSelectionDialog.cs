/*
 * Lets the user choose which clash tests to export from a list of id and name pairs, all checked
 * at the start. Each pair becomes a TestItem whose Name is shown and whose Id is kept, and Select
 * All and Deselect All toggle every row. Pressing Export Selected collects the checked ids into
 * SelectedTestIds. If none are checked, it keeps the dialog open with a warning, and after Cancel
 * the list stays empty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VELLERIX.Export
{
    /// <summary>
    /// Test/Clash selection dialog with modern styling.
    /// </summary>
    internal class TestSelectionDialog : Form
    {
        /// <summary>
        /// Holds a test's id next to the name that the list displays through ToString.
        /// </summary>
        private class TestItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }

        private readonly CheckedListBox _testList = new CheckedListBox 
        { 
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            Font = new Font("Segoe UI", 9.0f),
            ItemHeight = 24
        };
        private readonly Panel _topPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(10, 10, 10, 0)
        };
        private readonly Button _btnSelectAll = new Button 
        { 
            Text = "Select All", 
            Height = 32, 
            Width = 110,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(240, 240, 240),
            Font = new Font("Segoe UI", 9.0f)
        };
        private readonly Button _btnDeselectAll = new Button 
        { 
            Text = "Deselect All", 
            Height = 32, 
            Width = 110,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(240, 240, 240),
            Font = new Font("Segoe UI", 9.0f)
        };
        private readonly Panel _bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            Padding = new Padding(10)
        };
        private readonly Button _btnExport = new Button 
        { 
            Text = "Export Selected", 
            DialogResult = DialogResult.OK, 
            Height = 40,
            Width = 140,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 120, 212),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10.0f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        private readonly Button _btnCancel = new Button 
        { 
            Text = "Cancel", 
            DialogResult = DialogResult.Cancel, 
            Height = 40,
            Width = 100,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(240, 240, 240),
            Font = new Font("Segoe UI", 9.0f),
            Cursor = Cursors.Hand
        };
        
        /// <summary>
        /// Starts empty and is replaced only by the export click, so callers read an empty list
        /// after Cancel.
        /// </summary>
        public List<string> SelectedTestIds { get; private set; } = new List<string>();

        public TestSelectionDialog(List<(string Id, string Name)> tests)
        {
            Text = "Select Clash Tests - MibeZo";
            Width = 700;
            Height = 550;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.0f);
            BackColor = Color.White;

            // Position buttons
            _btnSelectAll.Location = new Point(10, 10);
            // Select All is 110 wide at x 10, so x 130 leaves a 10 pixel gap. With the default
            // top-left anchor, both buttons keep these offsets when the form is resized.
            _btnDeselectAll.Location = new Point(130, 10);
            
            _topPanel.Controls.Add(_btnSelectAll);
            _topPanel.Controls.Add(_btnDeselectAll);

            // Populate list
            foreach (var (Id, Name) in tests)
            {
                // The second argument checks each item as it is added, so by default every test is
                // selected; duplicate ids are kept as separate rows.
                _testList.Items.Add(new TestItem { Id = Id, Name = Name }, true);
            }

            _btnSelectAll.Click += (s, e) => 
            {
                for (int i = 0; i < _testList.Items.Count; i++) 
                    _testList.SetItemChecked(i, true);
            };
            
            _btnDeselectAll.Click += (s, e) => 
            {
                for (int i = 0; i < _testList.Items.Count; i++) 
                    _testList.SetItemChecked(i, false);
            };

            // The form's DialogResult is already OK from the button when this runs, so setting
            // None after the warning stops the dialog from closing.
            _btnExport.Click += (s, e) =>
            {
                SelectedTestIds = _testList.CheckedItems.Cast<TestItem>().Select(t => t.Id).ToList();
                if (SelectedTestIds.Count == 0)
                {
                    MessageBox.Show("Please select at least one test.", "No Selection", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                }
            };

            // Position buttons at bottom
            _btnCancel.Location = new Point(540, 10);
            // Export spans x 390 to 530 and Cancel spans x 540 to 640 inside the 700-wide form.
            _btnExport.Location = new Point(390, 10);
            
            _bottomPanel.Controls.Add(_btnCancel);
            _bottomPanel.Controls.Add(_btnExport);

            // The fill-docked list is added first, so it is docked last and takes only the space
            // left between the top and bottom panels.
            Controls.Add(_testList);
            Controls.Add(_topPanel);
            Controls.Add(_bottomPanel);

            AcceptButton = _btnExport;
            CancelButton = _btnCancel;
        }
    }
}
