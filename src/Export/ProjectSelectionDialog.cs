/*
 * Lets the user pick one project from a supplied list and exposes its id and name once the dialog
 * closes with OK. Each project becomes a combo item whose text comes from ProjectInfo.ToString,
 * and the first item is preselected. The gray label below shows the selected project's
 * description. The Select button copies the choice into SelectedProjectId and SelectedProjectName,
 * and both stay null if the dialog is cancelled.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VELLERIX.Export
{
    /// <summary>
    /// Dialog to select a project from the server.
    /// </summary>
    internal class ProjectSelectionDialog : Form
    {
        private readonly ComboBox _projectCombo = new ComboBox 
        { 
            Dock = DockStyle.Top, 
            Height = 30, 
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(10)
        };
        private readonly Label _labelInstruction = new Label 
        { 
            Dock = DockStyle.Top, 
            Height = 40, 
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Select a project to upload clash data:",
            Padding = new Padding(5, 10, 5, 5)
        };
        private readonly Label _labelDescription = new Label 
        { 
            Dock = DockStyle.Top, 
            Height = 60, 
            TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(5),
            ForeColor = Color.Gray
        };
        private readonly Button _btnOk = new Button 
        { 
            Text = "Select", 
            DialogResult = DialogResult.OK, 
            Dock = DockStyle.Right, 
            Width = 100, 
            Height = 40,
            Margin = new Padding(5)
        };
        private readonly Button _btnCancel = new Button 
        { 
            Text = "Cancel", 
            DialogResult = DialogResult.Cancel, 
            Dock = DockStyle.Right, 
            Width = 100, 
            Height = 40,
            Margin = new Padding(5)
        };
        private readonly Panel _buttonPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 50
        };
        
        public string SelectedProjectId { get; private set; }
        public string SelectedProjectName { get; private set; }

        public ProjectSelectionDialog(List<ProjectInfo> projects)
        {
            Text = "Select Project - MibeZo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Width = 500;
            Height = 280;
            Padding = new Padding(15);

            // Both buttons dock right and the last one added docks first, so Select sits at the
            // far right with Cancel to its left.
            _buttonPanel.Controls.Add(_btnCancel);
            _buttonPanel.Controls.Add(_btnOk);
            
            // Docking runs in reverse order of adding. The instruction label, added last, takes
            // the top edge, then the combo, then the description, while the button panel holds the
            // bottom.
            Controls.Add(_buttonPanel);
            Controls.Add(_labelDescription);
            Controls.Add(_projectCombo);
            Controls.Add(_labelInstruction);

            foreach (var project in projects)
            {
                _projectCombo.Items.Add(project);
            }

            if (_projectCombo.Items.Count > 0)
                _projectCombo.SelectedIndex = 0;

            // The handler is attached after SelectedIndex is set to 0, so it does not fire for
            // that first selection; the description for it is filled in separately below.
            _projectCombo.SelectedIndexChanged += (s, e) =>
            {
                if (_projectCombo.SelectedItem is ProjectInfo project)
                {
                    _labelDescription.Text = !string.IsNullOrWhiteSpace(project.Description)
                        ? project.Description
                        : "No description available.";
                }
            };

            // Set initial description
            if (_projectCombo.SelectedItem is ProjectInfo initialProject)
            {
                _labelDescription.Text = !string.IsNullOrWhiteSpace(initialProject.Description)
                    ? initialProject.Description
                    : "No description available.";
            }

            // The button's own DialogResult of OK is applied to the form before this handler runs.
            // The else branch must therefore reset it to None to keep the dialog open after the
            // warning. With an empty project list, every click lands there.
            _btnOk.Click += (s, e) =>
            {
                var selected = _projectCombo.SelectedItem as ProjectInfo;
                if (selected != null)
                {
                    SelectedProjectId = selected.Id;
                    SelectedProjectName = selected.Name;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show("Please select a project.", "Selection Required", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                }
            };

            // Enter and Esc trigger these buttons, so pressing Enter runs the same validation as a
            // click.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Project information class.
        /// </summary>
        public class ProjectInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// The combo box shows each item's text through ToString, so a project is listed under
            /// its Name.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
