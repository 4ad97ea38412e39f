/*
 * Shows each export dialog modeless and drives its buttons, list and combo box as a user would,
 * checking the text shown, the DialogResult set and the values handed back. Each dialog is tried
 * on a valid choice and on an empty one, where the expected warning text is recorded and
 * DialogResult stays None.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using VELLERIX.Export;
using Xunit;

namespace VELLERIX.Tests
{
    public class ExportDialogTests
    {
        [Fact]
        public void ProgressDialog_shows_the_clamped_progress_and_Cancel_asks_to_stop()
        {
            using (var dialog = new ProgressDialog("Export", 4))
            {
                dialog.Show();
                var label = Ui.Field<Label>(dialog, "_label");
                var bar = Ui.Field<ProgressBar>(dialog, "_bar");

                // 3 of 4 gives 75% with the bar at 3, and the test name follows a bullet.
                dialog.UpdateProgress(3, 4, "Walls vs Ducts");
                Assert.Equal("Clashes: (75%)  •  Walls vs Ducts", label.Text);
                Assert.Equal(3, bar.Value);

                // A current value above the total is clamped: 9 of 4 shows 100% with the bar at 4,
                // and without a name the label has no suffix.
                dialog.UpdateProgress(9, 4);
                Assert.Equal("Clashes: (100%)", label.Text);
                Assert.Equal(4, bar.Value);

                // A total of 0 with a negative current gives 0% rather than failing.
                dialog.UpdateProgress(-2, 0);
                Assert.Equal("Clashes: (0%)", label.Text);

                Assert.False(dialog.IsCancellationRequested);
                Ui.Field<Button>(dialog, "_btnCancel").PerformClick();
                Assert.True(dialog.IsCancellationRequested);
            }
        }

        [Fact]
        public void ProjectSelectionDialog_describes_the_chosen_project_and_Select_hands_it_back_or_warns_when_there_is_none()
        {
            var warnings = Ui.CloseMessageBoxes();
            // With no projects, OK leaves DialogResult at None, so the dialog would stay open, and
            // the only warning is the project prompt.
            using (var empty = new ProjectSelectionDialog(new List<ProjectSelectionDialog.ProjectInfo>()))
            {
                empty.Show();
                Ui.Field<Button>(empty, "_btnOk").PerformClick();
                Assert.Equal(new[] { "Please select a project." }, warnings);
                Assert.Equal(DialogResult.None, empty.DialogResult);
            }

            var projects = new List<ProjectSelectionDialog.ProjectInfo>
            {
                new ProjectSelectionDialog.ProjectInfo { Id = "P-104", Name = "Hospital Wing B", Description = "Levels 1 to 4" },
                new ProjectSelectionDialog.ProjectInfo { Id = "P-231", Name = "Parking Garage", Description = " " }
            };
            using (var dialog = new ProjectSelectionDialog(projects))
            {
                dialog.Show();
                var description = Ui.Field<Label>(dialog, "_labelDescription");
                // The first project is preselected, so its description shows before any choice is
                // made.
                Assert.Equal("Levels 1 to 4", description.Text);

                Ui.Field<ComboBox>(dialog, "_projectCombo").SelectedIndex = 1;
                // A description of only whitespace counts as none.
                Assert.Equal("No description available.", description.Text);

                Ui.Field<Button>(dialog, "_btnOk").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal("P-231", dialog.SelectedProjectId);
                Assert.Equal("Parking Garage", dialog.SelectedProjectName);
            }
        }

        [Fact]
        public void TestSelectionDialog_hands_back_the_checked_tests_and_warns_when_none_is_checked()
        {
            var warnings = Ui.CloseMessageBoxes();
            using (var dialog = new TestSelectionDialog(new List<(string Id, string Name)> { ("t1", "Walls vs Ducts"), ("t2", "Columns vs Pipes") }))
            {
                dialog.Show();
                var tests = Ui.Field<CheckedListBox>(dialog, "_testList");
                var export = Ui.Field<Button>(dialog, "_btnExport");
                // Every test starts out checked.
                Assert.Equal(2, tests.CheckedItems.Count);

                Ui.Field<Button>(dialog, "_btnDeselectAll").PerformClick();
                export.PerformClick();
                Assert.Equal(new[] { "Please select at least one test." }, warnings);
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                // SelectedTestIds is read while the dialog is still open and is empty after
                // Deselect All.
                Assert.Empty(dialog.SelectedTestIds);

                Ui.Field<Button>(dialog, "_btnSelectAll").PerformClick();
                // After Select All, unchecking the first test leaves only t2 to hand back.
                tests.SetItemChecked(0, false);
                export.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(new[] { "t2" }, dialog.SelectedTestIds);
            }
        }
    }
}
