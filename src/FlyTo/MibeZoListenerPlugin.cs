/*
 * Runs a command listener inside Navisworks that turns incoming commands into selection and camera
 * changes in the active document. Execute starts or stops one shared CommandListener under a lock.
 * The listener raises CommandReceived on its own thread, and OnCommandReceived uses Invoke on a
 * hidden form to pass each command to the UI thread, where ProcessCommandOnUIThread picks the
 * handler by command name. Clash commands find ClashResult objects by walking each clash test's
 * results and groups, read the two clashing model items through reflection, and then either apply
 * a supplied camera or compute one around the clash centre. Element lookups match model items by
 * an "Element ID" property, either through a dictionary cached per document file name or through a
 * bounded scan, and every step appends timestamped lines to a log file that each start truncates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using VELLERIX.Listener;

namespace VELLERIX.FlyTo
{
    /// <summary>
    /// Plugin that starts an HTTP listener for external commands from the MibeZo web app.
    /// Listens on http://localhost:5050/mibezo/ and accepts commands:
    /// - FlyTo: Zoom to a clash point with elements selected
    /// - Select: Select elements by ElementId
    /// - ViewGroup: Combined clash and element selection with optional viewpoint
    /// </summary>
    [Plugin("VELLERIX.MibeZoListener", "VELLERIX",
        DisplayName = "MibeZo Listener",
        ToolTip = "Start/Stop HTTP listener for MibeZo web app integration")]
    [AddInPlugin(AddInLocation.AddIn)]
    public class MibeZoListenerPlugin : AddInPlugin
    {
        /// <summary>
        /// Serializes Execute so a start and a stop can never interleave. All listener, form and
        /// cache fields are static, so every instance of the plugin shares them.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Execute treats a null listener and a listener that is not running the same way: both
        /// lead to a fresh start.
        /// </summary>
        private static CommandListener _listener;
        /// <summary>
        /// Hidden window created on the thread that runs StartListener. Invoke on it runs a
        /// delegate on that thread, and this is how commands reach the Navisworks API from the
        /// listener thread.
        /// </summary>
        private static Form _marshalForm;

        // Element ID cache - built once on first use, rebuilt if document changes
        private static Dictionary<string, ModelItem> _elementIdCache =
            new Dictionary<string, ModelItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File name of the document the cache was built from. Null means there is no valid cache.
        /// EnsureElementIdCache compares it with the active document's file name to decide whether
        /// to rebuild.
        /// </summary>
        private static string _cachedDocumentPath = null;
        /// <summary>
        /// Guards the dictionary and _cachedDocumentPath together, so a rebuild or an invalidation
        /// is seen as a single change.
        /// </summary>
        private static readonly object _cacheLock = new object();

        // Log file path for debugging (visible to user)
        private static readonly string _logFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MibeZo",
            "mibezo_debug.log"
        );

        /// <summary>
        /// Each click toggles the listener. The return value is always 0, whether the start or stop
        /// succeeded or failed.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            // The message boxes shown by StartListener and StopListener are modal and run inside
            // this lock. A second Execute therefore waits until the first box is dismissed.
            lock (_lock)
            {
                if (_listener == null || !_listener.IsRunning)
                {
                    StartListener();
                }
                else
                {
                    StopListener();
                }
            }

            return 0;
        }

        /// <summary>
        /// Order matters here: the log is reset, the marshal form gets a handle, and then the
        /// listener is created with LogMessage as its logger and subscribed before Start, so no
        /// command arrives without a handler. If a step throws, _listener may stay set but not
        /// running, and the next Execute tries to start again. Both catch blocks only show a
        /// message, with a different title text.
        /// </summary>
        private void StartListener()
        {
            try
            {
                // Initialize log file - clear old logs
                try
                {
                    // WriteAllText truncates the previous log. Any failure is ignored, such as the
                    // log folder not existing yet. LogMessage creates the folder on its first
                    // call, so later lines are still written.
                    System.IO.File.WriteAllText(_logFilePath,
                        $"=== MibeZo Log Started {DateTime.Now} ==={Environment.NewLine}");
                }
                catch { }

                // A form left by a failed start is released before a new one is made. A listener
                // that failed to start has already closed its HttpListener, so it needs nothing.
                _marshalForm?.Dispose();

                // Create a hidden form for UI thread marshaling
                // This is required because Navisworks COM API must be called from the main UI thread
                _marshalForm = new Form
                {
                    ShowInTaskbar = false,
                    WindowState = FormWindowState.Minimized,
                    FormBorderStyle = FormBorderStyle.None,
                    Opacity = 0
                };
                // The form handle must be created for Invoke to work
                _marshalForm.Show();
                // Show followed by Hide forces the window handle to be created on this thread.
                // Opacity 0 and no border keep the brief Show from being visible.
                _marshalForm.Hide();
                // From here on, OnCommandReceived can marshal commands, because the handle exists.
                LogMessage("Marshal form created for UI thread dispatch");

                // Pass verbose logger to the listener for debugging
                _listener = new CommandListener(LogMessage);
                // The handler is attached before Start, so even the first request after startup is
                // delivered.
                _listener.CommandReceived += OnCommandReceived;
                // InvalidOperationException from Start lands in the first catch below. Any other
                // exception lands in the second.
                _listener.Start();

                // The listener logs its own traffic through the LogMessage delegate it was given,
                // so both sides share one file.
                LogMessage("Listener started on http://localhost:5050/mibezo/");
                LogMessage($"Log file: {_logFilePath}");

                // Shown only after Start succeeded. The endpoint text is fixed here and is not
                // read back from the listener.
                MessageBox.Show(
                    "MibeZo HTTP Listener started!\n\n" +
                    $"Endpoint: http://localhost:5050/mibezo/\n\n" +
                    $"Log file: {_logFilePath}\n\n" +
                    "Ready to receive commands from the web app.\n" +
                    "Click the plugin button again to stop.",
                    "MibeZo Listener",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (InvalidOperationException ex)
            {
                // The exception message is shown as is. No state is rolled back, so the form
                // created above stays until the next start or stop.
                MessageBox.Show(
                    $"Failed to start listener:\n\n{ex.Message}",
                    "MibeZo Listener Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unexpected error:\n\n{ex.Message}",
                    "MibeZo Listener Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The handler is detached first, so a request finishing during Stop cannot start new UI
        /// work. After that the listener is stopped, disposed and cleared, and then the form is
        /// closed. Any exception is only logged, so no stop message box appears in that case.
        /// </summary>
        private void StopListener()
        {
            try
            {
                if (_listener != null)
                {
                    // Uses the same method group as in StartListener, so the delegate that was
                    // added is the one removed.
                    _listener.CommandReceived -= OnCommandReceived;
                    _listener.Stop();
                    _listener.Dispose();
                    _listener = null;
                }

                // Clean up the marshal form
                if (_marshalForm != null)
                {
                    // After this, OnCommandReceived sees a null or disposed form and drops
                    // commands instead of calling Invoke.
                    _marshalForm.Close();
                    _marshalForm.Dispose();
                    _marshalForm = null;
                }

                MessageBox.Show(
                    "MibeZo HTTP Listener stopped.",
                    "MibeZo Listener",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Logged only. Fields set to null before the exception keep that value.
                LogMessage($"Error stopping listener: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles incoming commands from HTTP listener.
        /// IMPORTANT: Must use Invoke (synchronous) not BeginInvoke for Navisworks API calls
        /// </summary>
        private void OnCommandReceived(object sender, CommandReceivedEventArgs e)
        {
            // Runs on the listener's thread, as the logged thread ID shows. It blocks that thread
            // until the UI thread has processed the command.
            LogMessage($"");
            LogMessage($">>> OnCommandReceived START <<<");
            LogMessage($"  Command: '{e.Command}'");
            LogMessage($"  ClashGuids: {e.ClashGuids?.Length ?? 0}");
            LogMessage($"  ElementIds: {e.ElementIds?.Length ?? 0}");
            LogMessage($"  Thread ID: {Thread.CurrentThread.ManagedThreadId}");

            // The form can be null or disposed if StopListener ran while a request was in flight.
            // The command is then dropped and only logged.
            if (_marshalForm == null)
            {
                LogMessage($"  ERROR: _marshalForm is NULL!");
                return;
            }

            if (_marshalForm.IsDisposed)
            {
                LogMessage($"  ERROR: _marshalForm is DISPOSED!");
                return;
            }

            // Invoke needs a created handle. InvokeRequired should be true here because this runs
            // off the UI thread.
            LogMessage($"  _marshalForm.IsHandleCreated: {_marshalForm.IsHandleCreated}");
            LogMessage($"  _marshalForm.InvokeRequired: {_marshalForm.InvokeRequired}");

            // ProcessCommandOnUIThread catches its own exceptions. This catch therefore mostly
            // sees failures of Invoke itself, such as a handle destroyed between the checks above
            // and the call.
            try
            {
                LogMessage($"  Calling Invoke (synchronous)...");

                // CRITICAL: Use Invoke (synchronous) not BeginInvoke (async)
                // This ensures Navisworks API calls happen on the main UI thread
                // and we wait for completion before returning to the client
                _marshalForm.Invoke(new Action(() =>
                {
                    // Everything from here to the end of the callback runs on the thread that owns
                    // the marshal form.
                    LogMessage($"  >>> Inside Invoke callback <<<");
                    LogMessage($"  UI Thread ID: {Thread.CurrentThread.ManagedThreadId}");
                    ProcessCommandOnUIThread(e);
                    LogMessage($"  >>> Invoke callback complete <<<");
                }));

                // Reached only after the whole command, including selection and camera changes,
                // has finished.
                LogMessage($"  Invoke returned successfully");
            }
            catch (Exception ex)
            {
                LogMessage($"  ERROR in Invoke: {ex.GetType().Name}: {ex.Message}");
                LogMessage($"  Stack: {ex.StackTrace}");
            }

            LogMessage($">>> OnCommandReceived END <<<");
            LogMessage($"");
        }

        /// <summary>
        /// Process command on UI thread (called via the marshal form's Invoke)
        /// </summary>
        private void ProcessCommandOnUIThread(CommandReceivedEventArgs e)
        {
            // The three comparison lines log whether exact and case-insensitive matching agree,
            // which shows how the sender spelled the command.
            LogMessage($"  ProcessCommandOnUIThread START");
            LogMessage($"    e.Command = '{e.Command}'");
            LogMessage($"    e.Command?.ToLower() = '{e.Command?.ToLower()}'");
            LogMessage($"    e.Command == \"viewgroup\": {e.Command == "viewgroup"}");
            LogMessage($"    string.Equals check: {string.Equals(e.Command, "viewgroup", StringComparison.OrdinalIgnoreCase)}");

            try
            {
                // Normalize command to lowercase for comparison
                var cmd = e.Command?.ToLower()?.Trim();
                LogMessage($"    Normalized command: '{cmd}'");

                // The command is lowercased and then trimmed, so " ViewGroup " becomes "viewgroup"
                // and matches below. A null command stays null and falls to default.
                switch (cmd)
                {
                    case "flyto":
                        LogMessage($"    MATCHED: flyto");
                        // flyto uses the single ClashGuid, while viewgroup uses the ClashGuids
                        // array.
                        ExecuteFlyTo(e.ClashGuid, e.Viewpoint);
                        break;

                    case "select":
                        LogMessage($"    MATCHED: select");
                        // select goes through the cached dictionary, unlike the element search
                        // inside viewgroup.
                        ExecuteSelect(e.ElementIds);
                        break;

                    case "viewgroup":
                        LogMessage($"    MATCHED: viewgroup - calling ExecuteViewGroup");
                        LogMessage($"    ClashGuids param: {(e.ClashGuids != null ? e.ClashGuids.Length.ToString() : "NULL")}");
                        LogMessage($"    ElementIds param: {(e.ElementIds != null ? e.ElementIds.Length.ToString() : "NULL")}");
                        LogMessage($"    Viewpoint param: {(e.Viewpoint != null ? "exists" : "NULL")}");
                        // The viewpoint is passed as received. ExecuteViewGroup applies it only if
                        // both Eye and Target are present.
                        ExecuteViewGroup(e.ClashGuids, e.ElementIds, e.Viewpoint);
                        LogMessage($"    ExecuteViewGroup returned");
                        break;

                    // Nothing is done on the UI thread for ping, but the call still waits for this
                    // Invoke round trip.
                    case "ping":
                        LogMessage($"    MATCHED: ping");
                        // Ping is handled in CommandListener, no action needed
                        break;

                    // Unknown commands are only logged. No error is returned from this method.
                    default:
                        LogMessage($"    NO MATCH - Unknown command: '{cmd}'");
                        break;
                }

                LogMessage($"  ProcessCommandOnUIThread END (success)");
            }
            catch (Exception ex)
            {
                LogMessage($"  ProcessCommandOnUIThread ERROR: {ex.GetType().Name}: {ex.Message}");
                LogMessage($"  Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Selects the two items of a single clash and moves the camera to it. If the document or
        /// clash is missing, it returns before Clear, so the current selection stays. Otherwise the
        /// selection is replaced even if neither item resolves.
        /// </summary>
        private void ExecuteFlyTo(string clashGuid, ViewpointData viewpoint)
        {
            LogMessage($"ExecuteFlyTo: {clashGuid}");

            // The active document is read at call time, so whichever document is open when the
            // command arrives is used.
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                LogMessage("No active document");
                return;
            }

            var clash = FindClashByGuid(doc, clashGuid);
            if (clash == null)
            {
                LogMessage($"Clash not found: {clashGuid}");
                return;
            }

            // Clear and apply selection
            doc.CurrentSelection.Clear();

            // true asks for side A and false for side B. Either can come back null if the
            // reflected property is missing, so both are checked before adding.
            var item1 = GetModelItem(clash, true);
            var item2 = GetModelItem(clash, false);

            if (item1 != null) doc.CurrentSelection.Add(item1);
            if (item2 != null) doc.CurrentSelection.Add(item2);

            // Set viewpoint or zoom to selection
            if (viewpoint != null && viewpoint.Eye != null && viewpoint.Target != null)
            {
                SetViewpoint(doc, viewpoint);
            }
            else
            {
                ZoomToClash(doc, clash);
            }

            LogMessage($"FlyTo completed for clash {clashGuid}");
        }

        /// <summary>
        /// Replaces the selection with items whose element ID matches. Null or empty input returns
        /// before Clear, so the current selection stays. Otherwise the selection is cleared even
        /// when nothing matches.
        /// </summary>
        private void ExecuteSelect(string[] elementIds)
        {
            LogMessage($"ExecuteSelect: {elementIds?.Length ?? 0} elements");

            if (elementIds == null || elementIds.Length == 0) return;

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            doc.CurrentSelection.Clear();

            // The time covers the cache build when this is the first lookup for the document, so
            // the first call is much slower than later ones.
            var sw = Stopwatch.StartNew();
            var items = FindElementsByIds(doc, elementIds);
            sw.Stop();

            if (items.Count > 0)
            {
                // CopyFrom replaces the whole selection with the found items in one call.
                doc.CurrentSelection.CopyFrom(items);
                LogMessage($"Selected {items.Count} items in {sw.ElapsedMilliseconds}ms");
            }
            else
            {
                LogMessage("No matching elements found");
            }
        }

        /// <summary>
        /// Selects the items of several clashes, or, when no clash GUIDs are given, items found by
        /// element ID, and then applies an optional camera. The clash data checks come first, so a
        /// document without clash data ends the command before the selection is touched, even for
        /// an element-only request. Unlike ExecuteFlyTo, there is no zoom fallback when no
        /// viewpoint is given.
        /// </summary>
        private void ExecuteViewGroup(string[] clashGuids, string[] elementIds, ViewpointData viewpoint)
        {
            var sw = Stopwatch.StartNew();
            LogMessage($"");
            LogMessage($"========================================");
            LogMessage($"=== ExecuteViewGroup START ===");
            LogMessage($"========================================");
            LogMessage($"INPUT PARAMETERS:");
            LogMessage($"  clashGuids: {(clashGuids == null ? "NULL" : $"[{clashGuids.Length} items]")}");
            if (clashGuids != null)
                for (int i = 0; i < clashGuids.Length; i++)
                    LogMessage($"    [{i}] = '{clashGuids[i]}'");
            LogMessage($"  elementIds: {(elementIds == null ? "NULL" : $"[{elementIds.Length} items]")}");
            if (elementIds != null && elementIds.Length > 0)
            {
                // Only the first five IDs are logged. For 12 IDs, indices 0 to 4 are listed
                // followed by "... and 7 more".
                for (int i = 0; i < Math.Min(elementIds.Length, 5); i++)
                    LogMessage($"    [{i}] = '{elementIds[i]}'");
                if (elementIds.Length > 5)
                    LogMessage($"    ... and {elementIds.Length - 5} more");
            }
            LogMessage($"  viewpoint: {(viewpoint == null ? "NULL" : "provided")}");
            if (viewpoint != null)
            {
                LogMessage($"    Eye: {(viewpoint.Eye == null ? "NULL" : "[" + string.Join(", ", viewpoint.Eye) + "]")}");
                LogMessage($"    Target: {(viewpoint.Target == null ? "NULL" : "[" + string.Join(", ", viewpoint.Target) + "]")}");
            }
            LogMessage($"");

            // Step 1: Document check
            LogMessage($"DOCUMENT CHECK:");
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                LogMessage($"  ERROR: ActiveDocument is NULL!");
                return;
            }
            LogMessage($"  ActiveDocument: OK");
            LogMessage($"  FileName: {doc.FileName ?? "NULL"}");
            LogMessage($"  Models.Count: {doc.Models?.Count ?? 0}");
            LogMessage($"");

            // Step 2: Clash data check
            LogMessage($"CLASH DATA CHECK:");
            var clashData = doc.GetClash();
            LogMessage($"  GetClash(): {(clashData == null ? "NULL" : "OK")}");
            // This return also ends element-only requests, because the clash checks come before
            // any search.
            if (clashData == null)
            {
                LogMessage($"  ERROR: No clash data in document!");
                return;
            }

            var testsData = clashData.TestsData;
            LogMessage($"  TestsData: {(testsData == null ? "NULL" : "OK")}");
            if (testsData == null)
            {
                LogMessage($"  ERROR: TestsData is NULL!");
                return;
            }

            var tests = testsData.Tests;
            LogMessage($"  Tests: {(tests == null ? "NULL" : $"{tests.Count} tests")}");
            if (tests != null && tests.Count > 0)
            {
                LogMessage($"");
                LogMessage($"  CLASH TESTS IN DOCUMENT:");
                int testIdx = 0;
                foreach (var item in tests)
                {
                    if (item is ClashTest test)
                    {
                        int resultCount = 0;
                        // Reading Children is wrapped so a failure logs 0 instead of ending the
                        // command.
                        try { resultCount = test.Children.Count; } catch { }
                        LogMessage($"    [{testIdx}] '{test.DisplayName}' (GUID: {test.Guid})");
                        LogMessage($"        Children: {resultCount}, Status: {test.Status}");

                        // Show first few result GUIDs
                        int resultIdx = 0;
                        // Only the test's direct children are listed. Groups are reported with
                        // their child count but not opened, so results inside groups are not
                        // counted in resultIdx.
                        foreach (var child in test.Children)
                        {
                            if (child is ClashResult result)
                            {
                                if (resultIdx < 3)
                                    LogMessage($"        Result[{resultIdx}]: GUID={result.Guid}, Name={result.DisplayName}");
                                resultIdx++;
                            }
                            else if (child is ClashResultGroup group)
                            {
                                LogMessage($"        Group: '{group.DisplayName}' with {group.Children.Count} children");
                            }
                        }
                        // With 10 direct results, three are logged above and this adds "... and 7
                        // more results".
                        if (resultIdx > 3)
                            LogMessage($"        ... and {resultIdx - 3} more results");
                    }
                    // The index advances for every entry, even ones that are not a ClashTest, so
                    // each logged index matches the entry's position in Tests.
                    testIdx++;
                }
            }

            // The selection is cleared only after the document and clash data checks have passed.
            doc.CurrentSelection.Clear();
            var allItems = new ModelItemCollection();

            // Search by clash GUIDs if provided
            if (clashGuids != null && clashGuids.Length > 0)
            {
                LogMessage($"");
                LogMessage($"SEARCHING FOR CLASHES BY GUID:");
                var clashSW = Stopwatch.StartNew();
                foreach (var guid in clashGuids)
                {
                    LogMessage($"  Searching for GUID: '{guid}'");
                    // Each GUID does its own full walk of every test, so the cost grows with the
                    // number of GUIDs times the number of results.
                    var clash = FindClashByGuidWithLogging(doc, guid);
                    if (clash != null)
                    {
                        LogMessage($"    FOUND! DisplayName: {clash.DisplayName}");
                        var item1 = GetModelItem(clash, true);
                        var item2 = GetModelItem(clash, false);
                        LogMessage($"    Item1: {(item1 == null ? "NULL" : item1.DisplayName)}");
                        LogMessage($"    Item2: {(item2 == null ? "NULL" : item2.DisplayName)}");
                        if (item1 != null) allItems.Add(item1);
                        if (item2 != null) allItems.Add(item2);
                    }
                    else
                    {
                        LogMessage($"    NOT FOUND!");
                    }
                }
                clashSW.Stop();
                LogMessage($"  Clash search completed in {clashSW.ElapsedMilliseconds}ms");
            }

            // Search by element IDs if provided and no clash GUIDs were given
            if ((clashGuids == null || clashGuids.Length == 0) && elementIds != null && elementIds.Length > 0)
            {
                LogMessage($"");
                LogMessage($"SEARCHING FOR ELEMENTS BY ID (slow path):");
                var elemSW = Stopwatch.StartNew();
                // Bounded search that does not use the element ID cache
                var items = FindElementsByIdsWithTimeout(doc, elementIds, timeoutMs: 10000, maxItems: 100000);
                elemSW.Stop();
                LogMessage($"  Element search completed in {elemSW.ElapsedMilliseconds}ms, found {items.Count}");
                foreach (var item in items)
                {
                    allItems.Add(item);
                }
            }

            // Apply selection
            LogMessage($"");
            LogMessage($"APPLYING SELECTION:");
            LogMessage($"  Items to select: {allItems.Count}");
            // If nothing was found, the selection stays empty from the Clear above.
            if (allItems.Count > 0)
            {
                doc.CurrentSelection.CopyFrom(allItems);
                LogMessage($"  Selection applied. CurrentSelection.Count: {doc.CurrentSelection.SelectedItems.Count}");
            }
            else
            {
                LogMessage($"  WARNING: No items to select!");
            }

            // Set viewpoint if provided
            if (viewpoint != null && viewpoint.Eye != null && viewpoint.Target != null)
            {
                LogMessage($"");
                LogMessage($"SETTING VIEWPOINT:");
                // The camera is set after the selection, so the view change does not depend on
                // what was selected.
                SetViewpoint(doc, viewpoint);
            }

            sw.Stop();
            LogMessage($"");
            LogMessage($"========================================");
            LogMessage($"=== ExecuteViewGroup END ({sw.ElapsedMilliseconds}ms) ===");
            LogMessage($"========================================");
            LogMessage($"");
        }

        /// <summary>
        /// Find clash by GUID with detailed logging for debugging
        /// </summary>
        private ClashResult FindClashByGuidWithLogging(Document doc, string targetGuid)
        {
            // Works like FindClashByGuid but logs each test it checks. Tests are searched in order
            // and the first match wins.
            if (string.IsNullOrEmpty(targetGuid))
            {
                LogMessage($"    targetGuid is null or empty!");
                return null;
            }

            var clashData = doc.GetClash();
            if (clashData?.TestsData == null)
            {
                LogMessage($"    No clash test data!");
                return null;
            }

            foreach (var item in clashData.TestsData.Tests)
            {
                if (item is ClashTest test)
                {
                    LogMessage($"    Checking test: '{test.DisplayName}'");
                    var found = FindClashInTestWithLogging(test, targetGuid);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Find clash in test with logging
        /// </summary>
        private ClashResult FindClashInTestWithLogging(ClashTest test, string targetGuid)
        {
            // Depth-first walk with an explicit stack. Pushing reverses order, so direct children
            // A, B, C are examined C, B, A. Groups are expanded in place, to any depth.
            var stack = new Stack<object>();
            foreach (var child in test.Children)
                stack.Push(child);

            int checkCount = 0;
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // checkCount counts groups as well as results, so the logged match index counts
                // groups too. If groups come first, fewer than three comparisons may be logged.
                checkCount++;

                if (current is ClashResult result)
                {
                    var guid = result.Guid.ToString();
                    if (checkCount <= 3)
                    {
                        LogMessage($"      Comparing: '{guid}' == '{targetGuid}' ? {guid.Equals(targetGuid, StringComparison.OrdinalIgnoreCase)}");
                    }
                    if (guid.Equals(targetGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        LogMessage($"      MATCH at index {checkCount}!");
                        return result;
                    }
                }
                else if (current is ClashResultGroup group)
                {
                    foreach (var child in group.Children)
                        stack.Push(child);
                }
            }
            LogMessage($"      Checked {checkCount} results, no match");
            return null;
        }

        #region Clash Finding - Walk of each test's results and groups

        /// <summary>
        /// Returns the first result in test order whose GUID matches, or null for an empty GUID,
        /// missing clash data or no match. The target is compared with Guid.ToString(), the
        /// hyphenated form without braces, so GUIDs sent with braces or without hyphens do not
        /// match.
        /// </summary>
        private ClashResult FindClashByGuid(Document doc, string targetGuid)
        {
            if (string.IsNullOrEmpty(targetGuid)) return null;

            var clashData = doc.GetClash();
            if (clashData?.TestsData == null) return null;

            foreach (var test in clashData.TestsData.Tests.OfType<ClashTest>())
            {
                var found = FindClashInTest(test, targetGuid);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Same depth-first walk as FindClashInTestWithLogging, without the logging or counters.
        /// </summary>
        private ClashResult FindClashInTest(ClashTest test, string targetGuid)
        {
            // Use stack for iterative traversal
            var stack = new Stack<object>();
            foreach (var child in test.Children)
                stack.Push(child);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current is ClashResult result)
                {
                    // Guid.ToString() yields lowercase hex, so the case-insensitive compare also
                    // accepts uppercase GUIDs from the sender.
                    if (result.Guid.ToString().Equals(targetGuid, StringComparison.OrdinalIgnoreCase))
                        return result;
                }
                else if (current is ClashResultGroup group)
                {
                    foreach (var child in group.Children)
                        stack.Push(child);
                }
            }
            return null;
        }

        #endregion

        #region Viewpoint

        /// <summary>
        /// Applies the eye position and turns the camera toward the target. Arrays with fewer than
        /// three values are ignored, and values after the third are unused. Example: eye (0, 0, 0)
        /// and target (3, 4, 0) give distance 5, so the camera points at (3, 4, 0) with focal
        /// distance 5.
        /// </summary>
        private void SetViewpoint(Document doc, ViewpointData vp)
        {
            try
            {
                // The current viewpoint is edited on a copy and written back with CopyFrom, so
                // only Position, the view direction and FocalDistance change. The remaining camera
                // settings carry over from the current view.
                var viewpoint = doc.CurrentViewpoint.CreateCopy();

                if (vp.Eye != null && vp.Eye.Length >= 3)
                {
                    viewpoint.Position = new Point3D(vp.Eye[0], vp.Eye[1], vp.Eye[2]);
                }

                // Target is used only together with a valid Eye, because the distance and aim are
                // measured from the eye.
                if (vp.Target != null && vp.Target.Length >= 3 && vp.Eye != null && vp.Eye.Length >= 3)
                {
                    var target = new Point3D(vp.Target[0], vp.Target[1], vp.Target[2]);
                    var eye = new Point3D(vp.Eye[0], vp.Eye[1], vp.Eye[2]);

                    double dx = target.X - eye.X;
                    double dy = target.Y - eye.Y;
                    double dz = target.Z - eye.Z;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    // When eye and target coincide, the previous direction and focal distance are
                    // kept instead of being set to about zero.
                    if (distance > 0.001)
                    {
                        // PointAt runs after Position has been set on the copy, so the direction
                        // is computed from the new eye.
                        viewpoint.PointAt(target);
                        viewpoint.FocalDistance = distance;
                    }
                }

                // Nothing changes on screen until this write-back. An exception before it leaves
                // the view as it was.
                doc.CurrentViewpoint.CopyFrom(viewpoint);
                LogMessage("Viewpoint set successfully");
            }
            catch (Exception ex)
            {
                LogMessage($"Error setting viewpoint: {ex.Message}");
            }
        }

        /// <summary>
        /// Places the camera at a fixed diagonal offset above the clash centre, in the positive X,
        /// Y and Z directions, scaled by the clash distance. Any exception is logged and leaves the
        /// view unchanged.
        /// </summary>
        private void ZoomToClash(Document doc, ClashResult clash)
        {
            try
            {
                var center = clash.Center;
                // The clash distance is raised to at least 3.0, so touching or penetrating clashes
                // still get a usable offset. For example, a distance of 0.5 becomes 3, which puts
                // the camera at centre + (6, 6, 4.5), looking at the centre, with a focal distance
                // of 9.
                double distance = Math.Max(clash.Distance, 3.0);

                var viewpoint = doc.CurrentViewpoint.CreateCopy();
                viewpoint.Position = new Point3D(
                    center.X + distance * 2,
                    center.Y + distance * 2,
                    center.Z + distance * 1.5
                );
                // PointAt runs after Position has been set, so the direction is computed from the
                // new camera position.
                viewpoint.PointAt(center);
                viewpoint.FocalDistance = distance * 3;

                doc.CurrentViewpoint.CopyFrom(viewpoint);
            }
            catch (Exception ex)
            {
                LogMessage($"Error zooming to clash: {ex.Message}");
            }
        }

        #endregion

        #region Helpers - Reflection-based ModelItem access

        /// <summary>
        /// Reads side A or B by reflection: it tries Item1 or Item2 first, then ModelItem1 or
        /// ModelItem2. It returns null when neither property exists, when the value is not a
        /// ModelItem, or when the read throws.
        /// </summary>
        private static ModelItem GetModelItem(ClashResult clash, bool sideA)
        {
            try
            {
                var type = clash.GetType();
                var prop = type.GetProperty(sideA ? "Item1" : "Item2")
                        ?? type.GetProperty(sideA ? "ModelItem1" : "ModelItem2");
                return prop?.GetValue(clash) as ModelItem;
            }
            catch { return null; }
        }

        /// <summary>
        /// First looks for a category named "Element ID" and takes its "Value" property, matched by
        /// display name or internal name. If that gives nothing, it scans every property whose
        /// name, lowercased with spaces removed, equals "elementid", so "Element Id" matches. The
        /// scan skips the value "0", while the first path does not. It returns an empty string when
        /// nothing is found or on any exception, and callers treat that as no ID.
        /// </summary>
        private static string TryGetElementId(ModelItem mi)
        {
            try
            {
                var cats = mi?.PropertyCategories;
                if (cats == null) return "";

                // Only the first category with this name is checked. If its Value is blank, the
                // fallback scan below still runs.
                var cat = cats.FirstOrDefault(c => string.Equals(c.DisplayName, "Element ID", StringComparison.OrdinalIgnoreCase));
                if (cat != null)
                {
                    var p = cat.Properties.FirstOrDefault(prop =>
                        string.Equals(prop.DisplayName, "Value", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(prop.Name, "Value", StringComparison.OrdinalIgnoreCase));

                    if (p != null)
                    {
                        var val = p.Value?.ToDisplayString();
                        if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                    }
                }

                // Fallback
                foreach (var c in cats)
                {
                    foreach (var p in c.Properties)
                    {
                        // Normalizing both names lets "Element ID", "ElementId" and "element id"
                        // all reduce to "elementid".
                        var displayNameKey = (p.DisplayName ?? "").Trim().ToLowerInvariant().Replace(" ", "");
                        var nameKey = (p.Name ?? "").Trim().ToLowerInvariant().Replace(" ", "");
                        if (displayNameKey == "elementid" || nameKey == "elementid")
                        {
                            var val = p.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val) && val.Trim() != "0")
                                return val.Trim();
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Adds a millisecond timestamp, for example "[14:03:07.125] text". It creates the folder
        /// if it is missing and swallows every file error, so logging never throws into the command
        /// path. It is called from both the listener thread and the UI thread.
        /// </summary>
        private static void LogMessage(string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            var formatted = $"[{timestamp}] {message}";

            // Write to file for easy viewing
            try
            {
                var logDir = System.IO.Path.GetDirectoryName(_logFilePath);
                if (!System.IO.Directory.Exists(logDir))
                    System.IO.Directory.CreateDirectory(logDir);
                System.IO.File.AppendAllText(_logFilePath, formatted + Environment.NewLine);
            }
            catch { }
        }

        #endregion

        #region Element Lookup - FAST APPROACH: Build cache once, reuse

        /// <summary>
        /// Build element ID cache - rebuilt only when the document changes or the cache is empty.
        /// Iterates through all items ONCE and builds a dictionary
        /// that is reused for subsequent element lookups.
        /// </summary>
        private static void EnsureElementIdCache(Document doc)
        {
            // A null document leaves the cache untouched.
            if (doc == null) return;

            // The cache is keyed only by file name, so a different document with the same file
            // name reuses the old entries until InvalidateElementCache is called.
            var docPath = doc.FileName ?? "";

            lock (_cacheLock)
            {
                // Rebuild cache only if document changed or cache is empty
                if (_cachedDocumentPath == docPath && _elementIdCache.Count > 0)
                {
                    // An empty cache is always rebuilt, so a document without any element IDs is
                    // scanned again on every lookup.
                    LogMessage($"Using cached element IDs ({_elementIdCache.Count} entries)");
                    return;
                }

                LogMessage($"Building element ID cache...");
                var sw = Stopwatch.StartNew();
                // Cleared before the rebuild. Entries from the previous document never mix with
                // the new ones.
                _elementIdCache.Clear();

                int totalItems = 0;
                foreach (Model model in doc.Models)
                {
                    // DescendantsAndSelf includes the model's root item as well as every item
                    // below it.
                    var items = model.RootItem.DescendantsAndSelf;

                    foreach (ModelItem item in items)
                    {
                        totalItems++;
                        // TryGetElementId runs for every item, so the build time grows with the
                        // total item count of all models.
                        var elementId = TryGetElementId(item);

                        if (!string.IsNullOrEmpty(elementId))
                        {
                            // If element ID already exists, keep the first occurrence
                            if (!_elementIdCache.ContainsKey(elementId))
                                _elementIdCache[elementId] = item;
                        }
                    }
                }

                // The path is recorded only after the full build, so an exception during the scan
                // causes a rebuild on the next call.
                _cachedDocumentPath = docPath;
                sw.Stop();
                LogMessage($"Element ID cache built: {_elementIdCache.Count} IDs from {totalItems} items in {sw.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// Find elements by ID using cached dictionary - O(1) lookup per ID
        /// This is MUCH faster than searching for each ID by iteration
        /// </summary>
        private static ModelItemCollection FindElementsByIds(Document doc, string[] elementIds)
        {
            // Returns matches in input order. Unknown IDs are skipped without a log line, and an
            // ID listed twice adds its item twice.
            var result = new ModelItemCollection();
            if (elementIds == null || elementIds.Length == 0) return result;

            // The lookups below read the dictionary after this call has released _cacheLock.
            EnsureElementIdCache(doc);

            foreach (var elementId in elementIds)
            {
                if (_elementIdCache.TryGetValue(elementId, out var item))
                    result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Find elements by ID with timeout and item-count limits.
        /// </summary>
        private static ModelItemCollection FindElementsByIdsWithTimeout(Document doc, string[] elementIds, int timeoutMs, int maxItems)
        {
            // Linear scan with no cache. Three checks run before each item is examined: the time
            // limit, the item limit, and whether every ID has been matched. checked_count is
            // raised first, so with maxItems 100000 the 100001st item ends the scan, and at most
            // 100000 items are examined. On any early stop, the partial result is returned.
            var result = new ModelItemCollection();
            if (elementIds == null || elementIds.Length == 0) return result;

            // The set ignores case, matching the comparer used by the cache dictionary.
            var elementIdSet = new HashSet<string>(elementIds, StringComparer.OrdinalIgnoreCase);
            var sw = Stopwatch.StartNew();
            int checked_count = 0;
            int found_count = 0;

            foreach (Model model in doc.Models)
            {
                var items = model.RootItem.DescendantsAndSelf;

                foreach (ModelItem item in items)
                {
                    checked_count++;

                    // Check timeout
                    if (sw.ElapsedMilliseconds > timeoutMs)
                    {
                        LogMessage($"    TIMEOUT after {checked_count} items, found {found_count}");
                        return result;
                    }

                    // Check max items
                    if (checked_count > maxItems)
                    {
                        LogMessage($"    MAX ITEMS reached ({maxItems}), found {found_count}");
                        return result;
                    }

                    // Found all we need?
                    if (found_count >= elementIds.Length)
                    {
                        LogMessage($"    All {found_count} elements found after {checked_count} items");
                        return result;
                    }

                    // Each item's properties are read here, which is the costly step the limits
                    // above bound.
                    var elementId = TryGetElementId(item);
                    if (!string.IsNullOrEmpty(elementId) && elementIdSet.Contains(elementId))
                    {
                        result.Add(item);
                        found_count++;
                        // Removing a matched ID means later items with the same ID are not
                        // selected, so each ID yields at most one item: the first one in model
                        // order.
                        elementIdSet.Remove(elementId);
                    }
                }
            }

            LogMessage($"    Search complete: checked {checked_count} items, found {found_count}");
            return result;
        }

        /// <summary>
        /// Invalidate element cache (call when files are closed/opened)
        /// </summary>
        public static void InvalidateElementCache()
        {
            // Clearing the dictionary and nulling the path under the same lock makes the next
            // EnsureElementIdCache rebuild, whatever document is open.
            lock (_cacheLock)
            {
                _elementIdCache.Clear();
                _cachedDocumentPath = null;
                LogMessage("Element ID cache invalidated");
            }
        }

        #endregion
    }
}
