// Example: the export dialogs of the add-in, one after another: choose clash tests, choose a
// project, then step through the chosen tests with the progress dialog. It prints the choices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VELLERIX.Export;

namespace ExportDialogs
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var tests = new List<(string Id, string Name)>
            {
                ("6f1c2a3e", "Walls vs Ducts"), ("7a2d3b4f", "Columns vs Pipes"), ("8b3e4c50", "Beams vs Cable Trays")
            };
            // testIds is declared outside the using block so the chosen IDs survive disposing the
            // first dialog and later drive the progress loop.
            List<string> testIds;
            using (var dialog = new TestSelectionDialog(tests))
            {
                // Any result other than OK, closing the window included, ends the example before
                // the project dialog appears.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    Console.WriteLine("Cancelled: no clash tests chosen");
                    return;
                }
                testIds = dialog.SelectedTestIds;
            }
            Console.WriteLine("Tests: " + string.Join(", ", testIds));

            var projects = new List<ProjectSelectionDialog.ProjectInfo>
            {
                new ProjectSelectionDialog.ProjectInfo { Id = "P-104", Name = "Hospital Wing B", Description = "Coordination model, levels 1 to 4" },
                new ProjectSelectionDialog.ProjectInfo { Id = "P-231", Name = "Parking Garage" }
            };
            using (var dialog = new ProjectSelectionDialog(projects))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    Console.WriteLine("Cancelled: no project chosen");
                    return;
                }
                Console.WriteLine($"Project: {dialog.SelectedProjectId} {dialog.SelectedProjectName}");
            }

            // The progress dialog is shown modeless with Show rather than ShowDialog, so this loop
            // keeps control and must pump window messages itself.
            using (var progress = new ProgressDialog("Exporting clashes - MibeZo", testIds.Count))
            {
                progress.Show();
                for (int i = 0; i < testIds.Count && !progress.IsCancellationRequested; i++)
                {
                    // UpdateProgress gets the index of the test being started, so the first call
                    // reports 0 of n and the name shown is looked up by ID in the list given to
                    // the first dialog.
                    progress.UpdateProgress(i, testIds.Count, tests.First(t => t.Id == testIds[i]).Name);
                    // 40 steps of 50 ms stand for about two seconds of work per test; DoEvents
                    // between them lets the dialog repaint and lets a Cancel click set
                    // IsCancellationRequested, which both loops check.
                    for (int step = 0; step < 40 && !progress.IsCancellationRequested; step++)
                    {
                        Thread.Sleep(50);
                        Application.DoEvents();
                    }
                }
                // The closing 100% update happens only when every test was stepped through.
                if (!progress.IsCancellationRequested)
                    progress.UpdateProgress(testIds.Count, testIds.Count, "done");
                Console.WriteLine("Cancelled: " + progress.IsCancellationRequested);
            }
        }
    }
}
