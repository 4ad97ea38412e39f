/*
 * Runs a local HTTP endpoint that turns JSON POST requests into CommandReceived events. Start
 * binds the prefix and launches a background thread whose loop blocks on GetContext and hands each
 * request to the thread pool. There, HandleRequest parses the body and ProcessCommand dispatches
 * on the lowercased command name. The per-command handlers build a CommandReceivedEventArgs, raise
 * the event and answer with a small JSON object. Stop clears _isRunning before closing the
 * listener, and subscribers run on thread-pool threads, possibly for several requests at once.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERIX.Listener
{
    /// <summary>
    /// HTTP listener for receiving commands from MibeZo web app
    /// Listens on localhost:5050/mibezo/ for POST requests
    /// </summary>
    public class CommandListener : IDisposable
    {
        private HttpListener _listener;
        private Thread _listenerThread;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Only requests under this prefix are accepted; binding it needs either elevated rights or
        /// a URL reservation, as the access-denied message in Start explains.
        /// </summary>
        private readonly string _prefix = "http://localhost:5050/mibezo/";
        private readonly Action<string> _logger;
        /// <summary>
        /// Shared between the caller's thread and the listen loop; volatile so the loop sees the
        /// write made by Stop.
        /// </summary>
        private volatile bool _isRunning;
        
        /// <summary>
        /// Event raised when a command is received from the web app
        /// </summary>
        public event EventHandler<CommandReceivedEventArgs> CommandReceived;
        
        /// <summary>
        /// Check if the listener is currently running
        /// </summary>
        public bool IsRunning => _isRunning;
        
        public CommandListener(Action<string> logger = null)
        {
            // A missing logger becomes a no-op, so every _logger call below runs without null
            // checks.
            _logger = logger ?? (_ => { });
        }
        
        /// <summary>
        /// Start the HTTP listener in a background thread
        /// </summary>
        public void Start()
        {
            // A second Start while running only logs and returns, which keeps one listener and one
            // thread.
            if (_isRunning)
            {
                _logger("Listener already running");
                return;
            }
            
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add(_prefix);
                _listener.Start();
                
                _cts = new CancellationTokenSource();
                // Set only after the listener has started, so a failure above leaves the object
                // stopped.
                _isRunning = true;
                
                // A background thread does not keep the process alive if Stop is never called.
                _listenerThread = new Thread(ListenLoop)
                {
                    IsBackground = true,
                    Name = "MibeZo-CommandListener"
                };
                _listenerThread.Start();
                
                _logger($"Started listening on {_prefix}");
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 5)
            {
                // The code treats error code 5 as denied access to the prefix. It rethrows with
                // setup instructions and keeps the original as the inner exception.
                _logger($"Access denied. Run as admin or use: netsh http add urlacl url={_prefix} user=Everyone");
                _listener?.Close();
                throw new InvalidOperationException(
                    $"Cannot start HTTP listener. Either run Navisworks as Administrator, or run this command in an admin terminal:\n\n" +
                    $"netsh http add urlacl url={_prefix} user=Everyone", ex);
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 183)
            {
                // Error code 183 is reported as the port already being in use.
                _logger($"Port already in use");
                _listener?.Close();
                throw new InvalidOperationException($"Port 5050 is already in use. Another instance may be running.", ex);
            }
            catch (Exception ex)
            {
                _logger($"Failed to start: {ex.Message}");
                _listener?.Close();
                _isRunning = false;
                throw;
            }
        }
        
        /// <summary>
        /// Stop the HTTP listener
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;
            
            _logger($"Stopping listener...");
            // Cleared before the listener is closed, so the HttpListenerException that wakes
            // GetContext matches the exit filter in ListenLoop instead of being logged.
            _isRunning = false;
            
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
                
                // Waits at most 2000 ms for the loop to finish; requests already handed to the
                // thread pool are not waited for.
                _listenerThread?.Join(2000);
            }
            catch (Exception ex)
            {
                _logger($"Error during stop: {ex.Message}");
            }
            finally
            {
                // The references are dropped even when closing threw, so a later Start builds a
                // fresh listener.
                _listener = null;
                _listenerThread = null;
                _cts?.Dispose();
                _cts = null;
            }
            
            _logger("Listener stopped");
        }
        
        private void ListenLoop()
        {
            while (_isRunning)
            {
                try
                {
                    // Blocks until a request arrives. Handing it off straight away lets the loop
                    // accept the next request while this one is processed.
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(context));
                }
                catch (HttpListenerException) when (!_isRunning)
                {
                    // Listener was stopped, exit gracefully
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Also ends the loop when the listener was closed while GetContext was
                    // waiting.
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged only while running, and the loop goes on to accept
                    // the next request.
                    if (_isRunning)
                    {
                        _logger($"Listen error: {ex.Message}");
                    }
                }
            }
        }
        
        private void HandleRequest(HttpListenerContext context)
        {
            var response = context.Response;
            
            try
            {
                // Add CORS headers
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                
                // Handle preflight
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    // A preflight gets 204 with no body; the finally block still closes the
                    // response, so the headers set above go out with it.
                    response.StatusCode = 204;
                    return;
                }
                
                if (context.Request.HttpMethod != "POST")
                {
                    SendJsonResponse(response, 405, new { success = false, message = "Method not allowed. Use POST." });
                    return;
                }
                
                // Read request body
                string body;
                // The body is decoded with the encoding that the request declares.
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }
                
                _logger($"Received: {body}");

                // Parse JSON
                JObject json;
                try
                {
                    json = JObject.Parse(body);
                }
                catch (JsonException)
                {
                    SendJsonResponse(response, 400, new { success = false, message = "Invalid JSON" });
                    return;
                }
                
                // Get command and payload (handle both wrapped and flat formats)
                var command = json["command"]?.ToString()?.ToLowerInvariant();
                // The name is lowercased before the check, so "FlyTo" and "flyto" reach the same
                // case; a missing or empty field gives 400.
                if (string.IsNullOrEmpty(command))
                {
                    SendJsonResponse(response, 400, new { success = false, message = "Missing 'command' field" });
                    return;
                }
                
                // Support both formats: {command, payload: {...}} and {command, ...straight fields}
                var payload = json["payload"] ?? json;

                // When no "payload" key exists, the whole object is used. So
                // {"command":"select","elementIds":["a"]} and
                // {"command":"select","payload":{"elementIds":["a"]}} reach HandleSelect with the
                // same fields.
                _logger($"Using payload from: {(json["payload"] != null ? "nested 'payload' field" : "root JSON object")}");

                // Process command
                var result = ProcessCommand(command, payload);
                // Status 200 is sent for every dispatched command, including unknown ones, whose
                // failure shows only in the body's success flag.
                SendJsonResponse(response, 200, result);
            }
            catch (Exception ex)
            {
                _logger($"Request error: {ex.Message}");
                try
                {
                    // An exception escaping a thread-pool work item would end the process, so
                    // failures while writing the 500 and in Close are swallowed.
                    SendJsonResponse(response, 500, new { success = false, message = ex.Message });
                }
                catch { }
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }
        
        private object ProcessCommand(string command, JToken payload)
        {
            _logger($"ProcessCommand called with command='{command}'");
            _logger($"  payload is null: {payload == null}");

            switch (command)
            {
                case "ping":
                    _logger("  MATCHED: ping");
                    return new { success = true, message = "MibeZo plugin connected" };

                case "flyto":
                    _logger("  MATCHED: flyto");
                    return HandleFlyTo(payload);

                case "select":
                    _logger("  MATCHED: select");
                    return HandleSelect(payload);

                case "viewgroup":
                    _logger("  MATCHED: viewgroup - calling HandleViewGroup");
                    var result = HandleViewGroup(payload);
                    _logger("  HandleViewGroup returned");
                    return result;

                default:
                    _logger($"  NO MATCH for command: '{command}'");
                    return new { success = false, message = $"Unknown command: {command}" };
            }
        }
        
        private object HandleFlyTo(JToken payload)
        {
            if (payload == null)
                return new { success = false, message = "Missing payload" };
            
            // "clashGuid" is tried first and "guid" second. If neither is present, the event is
            // still raised with a null ClashGuid and the reply still reports success.
            var clashGuid = payload["clashGuid"]?.ToString() ?? payload["guid"]?.ToString();
            var viewpoint = payload["viewpoint"];

            _logger($"FlyTo command - clashGuid: {clashGuid}");

            // Raise event for AddIn to handle
            var args = new CommandReceivedEventArgs
            {
                Command = "flyto",
                ClashGuid = clashGuid,
                Viewpoint = viewpoint != null ? ParseViewpoint(viewpoint) : null
            };
            
            OnCommandReceived(args);
            
            return new { success = true, message = $"FlyTo command received for clash {clashGuid}" };
        }
        
        private object HandleSelect(JToken payload)
        {
            if (payload == null)
                return new { success = false, message = "Missing payload" };
            
            // A missing "elementIds" gives an empty array rather than null, so subscribers and the
            // count in the reply see 0.
            var elementIds = payload["elementIds"]?.ToObject<string[]>() ?? Array.Empty<string>();
            
            _logger($"Select command - {elementIds.Length} elements");
            
            var args = new CommandReceivedEventArgs
            {
                Command = "select",
                ElementIds = elementIds
            };
            
            OnCommandReceived(args);
            
            return new { success = true, message = $"Select command received for {elementIds.Length} elements" };
        }
        
        private object HandleViewGroup(JToken payload)
        {
            _logger("HandleViewGroup START");
            _logger($"  payload is null: {payload == null}");

            if (payload == null)
            {
                _logger("  ERROR: payload is null, returning error");
                return new { success = false, message = "Missing payload" };
            }

            _logger("  Parsing clashGuids...");
            // Both arrays default to empty when their keys are missing, so the logged counts and
            // the event never carry null arrays.
            var clashGuids = payload["clashGuids"]?.ToObject<string[]>() ?? Array.Empty<string>();
            _logger($"  clashGuids count: {clashGuids.Length}");

            _logger("  Parsing elementIds...");
            var elementIds = payload["elementIds"]?.ToObject<string[]>() ?? Array.Empty<string>();
            _logger($"  elementIds count: {elementIds.Length}");

            _logger("  Parsing viewpoint...");
            var viewpoint = payload["viewpoint"];
            _logger($"  viewpoint is null: {viewpoint == null}");

            _logger("  Creating CommandReceivedEventArgs...");
            var args = new CommandReceivedEventArgs
            {
                Command = "viewgroup",
                ClashGuids = clashGuids,
                ElementIds = elementIds,
                Viewpoint = viewpoint != null ? ParseViewpoint(viewpoint) : null
            };
            _logger($"  Args created: Command={args.Command}, ClashGuids={args.ClashGuids?.Length}, ElementIds={args.ElementIds?.Length}");

            _logger("  About to call OnCommandReceived...");
            OnCommandReceived(args);
            _logger("  OnCommandReceived returned");

            _logger("HandleViewGroup END");
            return new { success = true, message = "ViewGroup command received" };
        }
        
        private ViewpointData ParseViewpoint(JToken vp)
        {
            try
            {
                // Any key may be missing: the vectors are then null and Fov falls back to 60. A
                // value that cannot convert, such as a string for "eye", throws, and the whole
                // viewpoint becomes null instead of failing the request.
                return new ViewpointData
                {
                    Eye = vp["eye"]?.ToObject<double[]>(),
                    Target = vp["target"]?.ToObject<double[]>(),
                    Up = vp["up"]?.ToObject<double[]>(),
                    Fov = vp["fov"]?.ToObject<double>() ?? 60
                };
            }
            catch
            {
                return null;
            }
        }
        
        protected virtual void OnCommandReceived(CommandReceivedEventArgs e)
        {
            _logger("OnCommandReceived called");
            _logger($"  CommandReceived event has subscribers: {CommandReceived != null}");

            // With no subscribers the command is dropped, yet the calling handler still returns a
            // success reply.
            if (CommandReceived == null)
            {
                _logger("  WARNING: No subscribers to CommandReceived event!");
                return;
            }

            _logger("  Invoking CommandReceived event...");
            try
            {
                // A throwing subscriber is logged and swallowed here, so the HTTP reply still
                // reports success.
                CommandReceived.Invoke(this, e);
                _logger("  CommandReceived event invoked successfully");
            }
            catch (Exception ex)
            {
                _logger($"  ERROR invoking CommandReceived: {ex.GetType().Name}: {ex.Message}");
            }
        }
        
        private void SendJsonResponse(HttpListenerResponse response, int statusCode, object data)
        {
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            
            var json = JsonConvert.SerializeObject(data);
            // The length is the UTF-8 byte count, not the string length, so "é" counts as 2 bytes;
            // it is set before the body is written.
            var buffer = Encoding.UTF8.GetBytes(json);
            
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.OutputStream.Flush();
        }
        
        public void Dispose()
        {
            // Stop returns at once when the listener is not running, so Dispose can be called more
            // than once.
            Stop();
        }
    }
    
    /// <summary>
    /// Event args for command received events
    /// </summary>
    public class CommandReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Set by the handlers to "flyto", "select" or "viewgroup". Flyto fills ClashGuid and
        /// Viewpoint, select fills ElementIds, and viewgroup fills ClashGuids, ElementIds and
        /// Viewpoint.
        /// </summary>
        public string Command { get; set; }
        public string ClashGuid { get; set; }
        public string[] ClashGuids { get; set; }
        public string[] ElementIds { get; set; }
        public ViewpointData Viewpoint { get; set; }
    }
    
    /// <summary>
    /// Viewpoint data for camera positioning
    /// </summary>
    public class ViewpointData
    {
        /// <summary>
        /// Eye, Target and Up hold whatever numbers the JSON array had; their length is not checked
        /// and each may be null.
        /// </summary>
        public double[] Eye { get; set; }
        public double[] Target { get; set; }
        public double[] Up { get; set; }
        /// <summary>
        /// Becomes 60 when the request omits "fov".
        /// </summary>
        public double Fov { get; set; }
    }
}
