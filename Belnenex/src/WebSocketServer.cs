/*
 * Runs a local WebSocket server on a loopback port for a UI and passes each of its JSON commands
 * to one dispatcher. That dispatcher also serves commands arriving over a secure named-pipe
 * server. StartAsync probes for a free port from 5002 upward, starts an HttpListener and accepts
 * handshakes. Each socket goes into one of two dictionaries, by path, and gets a read loop that
 * feeds ProcessUIMessage. SendMessageToClientAsync writes to one group of sockets and then to all
 * pipe clients, serialized by one semaphore. BeginShutdownAsync stops the pipe server and the
 * listener, then closes every tracked socket.
 */
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belnenex
{
    /// <summary>
    /// Only one instance is expected: the constructor writes itself into the static server field
    /// that IsListening reads and that UIClient receives.
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// Created in StartAsync; stopping and closing it in BeginShutdownAsync makes the pending
        /// GetContextAsync throw, which ends the accept loop.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Last constructed instance, read by the static IsListening property.
        /// </summary>
        private static WebSocketServer server = null;
        private CancellationTokenSource _acceptLoopCts;        // cancels accept loop
        private volatile bool _shuttingDown;                   // guards double-shutdown
        /// <summary>
        /// Replaced in StartAsync along with _pipeCts, so the pipe server started by the
        /// constructor is cancelled and a fresh one takes over.
        /// </summary>
        private SecurePipeServer _pipeServer;
        private CancellationTokenSource _pipeCts;

        // Tracks each connected client
        private readonly ConcurrentDictionary<string, WebSocket> _connectedClients
            = new ConcurrentDictionary<string, WebSocket>();
        /// <summary>
        /// Sockets connected on /ws/request, keyed by a per-connection Guid string; the read loop
        /// for each one removes its entry when it ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebSocket> _connectedRequestClients
            = new ConcurrentDictionary<string, WebSocket>();

        // Shared semaphore to prevent concurrent sends
        private readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1, 1);

        // Concurrent pipe clients
        private readonly ConcurrentDictionary<Guid, PipeConnection> _pipeClients
            = new ConcurrentDictionary<Guid, PipeConnection>();

        /// <summary>
        /// Command names whose payload is replaced by "[redacted]" in the update-socket log line;
        /// matching ignores case, so "Login" is redacted too.
        /// </summary>
        private static readonly HashSet<string> SensitiveCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "login", "googlelogin", "createuser", "googlecreateuser", "changepassword", "updateuser"
        };

        /// <summary>
        /// Registering with UIClient first lets outgoing UI commands find this instance before
        /// StartAsync runs; the pipe server task is started without awaiting, so the constructor
        /// returns at once.
        /// </summary>
        public WebSocketServer()
        {
            server = this;
            UIClient.SetWebSocketServer(server);
            _pipeCts = new CancellationTokenSource();
            var secret = LoadOrCreatePipeSecret();
            _pipeServer = new SecurePipeServer(this, secret);
            _ = _pipeServer.RunAsync(_pipeCts.Token);
        }

        private static bool IsPortAvailableOnBothLoopbacks(int port)
        {
            TcpListener v4 = null, v6 = null;
            try
            {
                v4 = new TcpListener(IPAddress.Loopback, port);       // 127.0.0.1
                v4.Start();
                v6 = new TcpListener(IPAddress.IPv6Loopback, port);   // ::1
                v6.Start();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { v4?.Stop(); } catch { }
                try { v6?.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Walks upward one port at a time; for example, if 5002 is taken on ::1 and 5003 is free
        /// on both, the result is 5003. Only after passing 65535 does it throw.
        /// </summary>
        private static int FindAvailablePort(int startingPort)
        {
            int port = startingPort;
            while (port <= IPEndPoint.MaxPort && !IsPortAvailableOnBothLoopbacks(port))
                port++;
            if (port > IPEndPoint.MaxPort)
                throw new InvalidOperationException("No free loopback port found.");
            return port;
        }

        /// <summary>
        /// Binds on all interfaces instead of loopback, and counts only a SocketException as the
        /// port being busy.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            bool isAvailable = true;

            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
            }
            catch (SocketException)
            {
                isAvailable = false;
            }

            return isAvailable;
        }

        /// <summary>
        /// The indexer overwrites any existing entry with the same Id, so registering a connection
        /// twice keeps one entry.
        /// </summary>
        internal void RegisterPipeClient(PipeConnection conn)
        {
            _pipeClients[conn.Id] = conn;
        }
        internal void UnregisterPipeClient(Guid id)
        {
            _pipeClients.TryRemove(id, out _);
        }

        /// <summary>
        /// A null command is treated as not sensitive, so its data would be logged as is.
        /// </summary>
        private static bool IsSensitiveCommand(string command)
        {
            return command != null && SensitiveCommands.Contains(command);
        }

        private static bool IsAllowedOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return true;   // non-browser clients send no Origin
            int sep = origin.IndexOf("://", StringComparison.Ordinal);
            if (sep <= 0) return false;
            string scheme = origin.Substring(0, sep);
            if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                !scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                return true;                                 // app-local schemes (file://, app://)
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        /// <summary>
        /// Blocks in the accept loop until the listener stops or the accept token is cancelled, so
        /// callers must not expect the returned task to finish while the server runs.
        /// </summary>
        public async Task StartAsync()
        {
            // Probe starting at 5002, ensure both 127.0.0.1 and ::1 are free
            Logger.Log("+++++++WSElectron Starting " + DateTime.Now.ToString());
            // Cancels the pipe server the constructor started before a new secret load and a new
            // SecurePipeServer replace it.
            try { _pipeCts?.Cancel(); } catch { }
            _pipeCts = new CancellationTokenSource();

            var secret = LoadOrCreatePipeSecret();
            _pipeServer = new SecurePipeServer(this, secret);
            _ = Task.Run(() => _pipeServer.RunAsync(_pipeCts.Token));
            // Can throw InvalidOperationException when no port from 5002 to 65535 is free on both
            // loopbacks, before any listener exists.
            int port = FindAvailablePort(5002);
            string v4 = $"http://127.0.0.1:{port}/";
            string v6 = $"http://[::1]:{port}/";

            _listener = new HttpListener();
            _listener.Prefixes.Add(v4);
            if (OperatingSystem.IsWindows()) // other platforms' HttpListener refuses an IPv6 prefix
                _listener.Prefixes.Add(v6);

            // Throws if a prefix cannot be registered. The port probe just before only checked
            // plain socket binds, and another process can take the port in between.
            _listener.Start();

            Logger.Log("WebSocket server started.");
            Logger.Log($"IPv4 prefix: {v4}");
            Logger.Log($"IPv6 prefix: {v6}");

            System.Console.WriteLine($"WebSocket server started at {v4}");


            // Created only now, so a BeginShutdownAsync that runs before this point finds no
            // accept token to cancel and relies on closing the listener instead.
            _acceptLoopCts = new CancellationTokenSource();
            //Simulate server online so login message can be sent to UI 
            UIClient.LoginUser("login");


            // Loop to accept incoming WebSocket handshakes
            while (_listener.IsListening && !_acceptLoopCts.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // Exits the loop only for disposal or listener errors; any other exception
                    // from GetContextAsync leaves StartAsync with that exception.
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    break; // listener is closing
                }
                catch (HttpListenerException)
                {
                    break;
                }

                // Plain HTTP requests get 400 and are closed, so this listener serves nothing but
                // WebSocket upgrades.
                if (context.Request.IsWebSocketRequest)
                {
                    // The Origin check runs before the handshake, so a rejected browser page gets
                    // 403 and never receives a socket.
                    if (!IsAllowedOrigin(context.Request.Headers["Origin"]))
                    {
                        Logger.Log("Rejected WebSocket handshake from origin: " + context.Request.Headers["Origin"]);
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }
                    Logger.Log("Client connected");
                    HttpListenerWebSocketContext wsContext;
                    try
                    {
                        // A failed handshake is logged and skipped; the loop keeps accepting other
                        // clients.
                        wsContext = await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("WebSocket handshake failed: " + ex.Message);
                        continue;
                    }
                    // A fresh Guid per connection keys the dictionaries, so TryAdd cannot collide
                    // and each read loop removes only its own entry.
                    string clientId = Guid.NewGuid().ToString();
                    System.Uri uri = context.Request.Url;
                    if (uri != null)
                    {
                        // Path matching ignores case, so "/WS/Update" also lands here. Any other
                        // path completes the handshake and is then closed with PolicyViolation.
                        if (uri.AbsolutePath.Equals("/ws/update", StringComparison.OrdinalIgnoreCase))
                        {
                            _connectedClients.TryAdd(clientId, wsContext.WebSocket);
                            // The read loop is not awaited, so the accept loop returns straight to
                            // GetContextAsync and many clients can be served at once.
                            _ = HandleUpdateSocketAsync(clientId, wsContext.WebSocket);
                        }
                        else if (uri.AbsolutePath.Equals("/ws/request", StringComparison.OrdinalIgnoreCase))
                        {
                            _connectedRequestClients.TryAdd(clientId, wsContext.WebSocket);
                            _ = HandleRequestSocketAsync(clientId, wsContext.WebSocket);
                        }
                        else
                            await wsContext.WebSocket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown path", CancellationToken.None).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Not a WebSocket request
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
            Logger.Log("WSElectron HTTP accept loop exiting");

        }

        /// <summary>
        /// True only when an instance exists, its listener was created, and that listener is still
        /// listening; before StartAsync it is false.
        /// </summary>
        public static bool IsListening => server?._listener?.IsListening == true;

        /// <summary>
        /// Reports whether at least one socket of the chosen kind is tracked; a socket that has
        /// closed but whose read loop has not yet removed it still counts.
        /// </summary>
        public bool IsClientConnected(bool bUpdateSocket = true)
        {
            if (bUpdateSocket)
                return _connectedClients.Count > 0;
            else
                return _connectedRequestClients.Count > 0;
        }

        /// <summary>
        /// Returns the 32-byte secret handed to SecurePipeServer, kept in a fixed folder under the
        /// machine-wide application data path. An existing file has its access narrowed again
        /// before it is read, so a file created with default rights is tightened on the next start.
        /// </summary>
        static byte[] LoadOrCreatePipeSecret()
        {
            var folder = System.IO.Path.Combine(
                 Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                 @"Harbor Works");
            System.IO.Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, "PipeSecret.bin");

            if (System.IO.File.Exists(path))
            {
                RestrictToAdministrators(path);
                return System.IO.File.ReadAllBytes(path);
            }

            // A new secret is 32 bytes from the cryptographic random number generator.
            var bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            // The file is restricted while still empty, before the secret is written to it.
            System.IO.File.Create(path).Dispose();
            RestrictToAdministrators(path);
            // Writing after the restriction means the secret bytes never sit in a file with the
            // folder's inherited rights.
            System.IO.File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>
        /// The secret admits a pipe client, so the machine-wide folder's default access (every
        /// user reads) is replaced: only SYSTEM and administrators, elsewhere only the owner.
        /// </summary>
        static void RestrictToAdministrators(string path)
        {
            // Outside Windows the file mode is set to owner read and write only (0600), and no
            // access list is built.
            if (!OperatingSystem.IsWindows())
            {
                System.IO.File.SetUnixFileMode(path, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
                return;
            }
            var security = new FileSecurity();
            // Turning on protection with preserveInheritance false drops the inherited entries, so
            // the two FullControl rules added next are the only ones on the file.
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            new System.IO.FileInfo(path).SetAccessControl(security);
        }

        /// <summary>
        /// sends a message to all connected clients.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public async Task<bool> SendMessageToClientAsync(
            string message,
            bool bUpdateSocket = true,
            TimeSpan? acquireTimeout = null,
            TimeSpan? sendTimeout = null,
            CancellationToken ct = default)
        {
            // Default limits: two seconds to get the send lock and ten seconds for each socket
            // send. A send that times out only skips that client.
            acquireTimeout ??= TimeSpan.FromSeconds(2);
            sendTimeout ??= TimeSpan.FromSeconds(10);

            // 1) Serialize sends
            if (!await _sendSemaphore.WaitAsync(acquireTimeout.Value, ct).ConfigureAwait(false))
                return false;                       // lock acquire timed out

            try
            {
                // 2) Get targets
                var clients = (bUpdateSocket ? _connectedClients : _connectedRequestClients)
                              ?.Values.ToArray() ?? Array.Empty<WebSocket>();
                // With no sockets in the chosen group the method returns false here, before the
                // pipe loop, so pipe clients get this message only when at least one socket of
                // that group is tracked.
                if (clients.Length == 0) return false;

                // Encoded once and shared by every send, so each client gets the same bytes in one
                // Text frame with endOfMessage set.
                var buffer = System.Text.Encoding.UTF8.GetBytes(message);
                var segment = new ArraySegment<byte>(buffer);

                bool anySent = false;

                // 3) Send with a timeout per client
                foreach (var client in clients)
                {
                    // Closing or closed sockets are skipped without error, so a client whose read
                    // loop has not yet removed it costs nothing.
                    if (client?.State != WebSocketState.Open) continue;

                    // Each send gets its own linked token, so one stalled client uses up at most
                    // sendTimeout, and the caller's token still cancels all sends.
                    using var perSendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    perSendCts.CancelAfter(sendTimeout.Value);

                    try
                    {
                        await client.SendAsync(
                            segment, WebSocketMessageType.Text, endOfMessage: true, perSendCts.Token)
                            .ConfigureAwait(false);
                        anySent = true;
                    }
                    catch (OperationCanceledException) { /* timeout/cancel for this client */ }
                    catch (WebSocketException) { /* client died mid-send; try others */ }
                    catch (ObjectDisposedException) { /* socket disposed; try others */ }
                }
                // 4) Also fan out to pipe clients (no WS stalls can block this)
                var pipes = _pipeClients.ToArray();
                // Pipe sends have no timeout of their own here. An IOException drops the
                // connection without logging, and any other exception is logged and then drops it.
                // Either way the loop moves on to the next pipe.
                foreach (var kv in pipes)
                {
                    var conn = kv.Value;
                    try
                    {
                        await conn.SendAsync(message).ConfigureAwait(false);
                        anySent = true;
                    }
                    catch (System.IO.IOException)
                    {
                        UnregisterPipeClient(kv.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Error sending to pipe client {kv.Key}: {ex.Message}");
                        UnregisterPipeClient(kv.Key);
                    }
                }
                // True if at least one socket or pipe send completed; false when every target was
                // skipped or failed.
                return anySent;
            }
            finally
            {
                _sendSemaphore.Release();
            }
        }

        /// <summary>
        /// Blocks the calling thread until shutdown finishes and discards any exception from it.
        /// </summary>
        public void Stop()
        {
            try { BeginShutdownAsync().GetAwaiter().GetResult(); }
            catch { }
        }

        /// <summary>
        /// The volatile flag makes a second call after the first one sets it return at once. The
        /// pipe server and accept loop are cancelled before the listener is closed, and sockets are
        /// closed last, after no new handshakes can arrive.
        /// </summary>
        public async Task BeginShutdownAsync()
        {
            if (_shuttingDown) return;
            _shuttingDown = true;

            // Stop pipe server
            try { _pipeCts?.Cancel(); } catch { }

            // Stop the accept loop and listener if present
            try { _acceptLoopCts?.Cancel(); } catch { }
            // Stop and Close are wrapped separately, so a failure in one still lets the other run.
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }

            // Close all sockets
            await CloseAllSocketsAsync("Server shutting down").ConfigureAwait(false);
        }

        /// <summary>
        /// Closes both socket groups one after the other, update sockets first, awaiting each close
        /// in turn.
        /// </summary>
        private async Task CloseAllSocketsAsync(string reason)
        {
            async Task CloseDict(ConcurrentDictionary<string, WebSocket> dict)
            {
                // Iterates a snapshot, so entries that read loops remove at the same time cannot
                // disturb the loop.
                foreach (var kv in dict.ToArray())
                {
                    var ws = kv.Value;
                    try
                    {
                        // Only Open or CloseReceived sockets can take a close handshake; in any
                        // other state the entry is simply removed.
                        if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None)
                                    .ConfigureAwait(false);
                    }
                    catch
                    {
                        // A close that throws is followed by Abort, so the socket is torn down
                        // even without a clean handshake.
                        try { ws.Abort(); } catch { }
                    }
                    finally
                    {
                        // Removal sits in finally, so every entry leaves the dictionary whether
                        // the close worked, failed or was skipped.
                        dict.TryRemove(kv.Key, out _);
                    }
                }
            }

            await CloseDict(_connectedClients).ConfigureAwait(false);
            await CloseDict(_connectedRequestClients).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads messages from one /ws/update socket until the socket closes or a receive fails.
        /// Each JSON message becomes a UIMessage and runs through ProcessUIMessage with the update
        /// flag set. Messages are handled one at a time, because the next receive waits for the
        /// dispatch to finish.
        /// </summary>
        private async Task HandleUpdateSocketAsync(string clientId, WebSocket webSocket)
        {
            var pool = ArrayPool<byte>.Shared;
            // The pooled buffer can be larger than 128 KiB; a message bigger than the buffer
            // arrives over several receives and is joined in messageBuilder.
            var buffer = pool.Rent(128 * 1024);
            var messageBuilder = new StringBuilder(16 * 1024);
            // A stateful decoder keeps a multi-byte UTF-8 sequence that is split across receives:
            // if a three-byte character has two bytes in one fragment and one in the next, the
            // first call holds the two bytes and the second emits the character.
            var decoder = Encoding.UTF8.GetDecoder();

            WebSocketReceiveResult result = null;

            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    try
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                                                  .ConfigureAwait(false);
                    }
                    catch (WebSocketException ex)
                    {
                        Logger.Log("Update Socket WebSocketException: " + ex.Message);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    // A Close frame ends the loop; the finally block then answers with the same
                    // status and description the peer sent.
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    // Binary frames are ignored and never added to the message text.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var n = result?.Count ?? 0;
                        if (n > 0)
                        {
                            // Passing EndOfMessage as the flush flag makes the decoder emit or
                            // replace any leftover bytes on the last fragment, so no state carries
                            // into the next message.
                            var chars = new char[decoder.GetCharCount(buffer, 0, n, result.EndOfMessage)];
                            decoder.GetChars(buffer, 0, n, chars, 0, result.EndOfMessage);
                            messageBuilder.Append(chars);
                        }

                        // Only the final fragment triggers parsing; earlier fragments only add to
                        // the builder.
                        if (result.EndOfMessage)
                        {
                            var messageText = messageBuilder.ToString();
                            messageBuilder.Clear();
                            
                            // Whitespace-only messages are dropped without a log entry.
                            if (!string.IsNullOrWhiteSpace(messageText))
                            {
                                try
                                {
                                    var message = JsonConvert.DeserializeObject<UIMessage>(messageText);
                                    if (message != null)
                                    {
                                        string commandType = message.CommandType ?? string.Empty;
                                        string data = message.Data ?? string.Empty;
                                        // Only the data is hidden for sensitive commands; the
                                        // command name is still logged.
                                        string logData = IsSensitiveCommand(commandType) ? "[redacted]" : data;
                                        Logger.Log("UI Update Request : " + commandType + " Data : " + logData);

                                        // A missing CommandType or Data arrives as an empty
                                        // string, so the dispatcher gets no null from this path;
                                        // an empty command ends in the unknown-command log.
                                        await ProcessUIMessage(commandType, data, webSocket, true).ConfigureAwait(false);
                                        Logger.Log("UI Update Request Complete : " + commandType + " Complete ");
                                    }
                                }
                                catch (JsonException jsonEx)
                                {
                                    Logger.Log("Update Socket JSON Error : " + jsonEx.Message);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Update Socket Error : " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Closing only from Open or CloseReceived avoids a second close on a socket
                    // that is already closed or aborted; any error from the close is ignored.
                    if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                        await webSocket.CloseAsync(result?.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                                                   result?.CloseStatusDescription ?? "Closing",
                                                   CancellationToken.None).ConfigureAwait(false);
                }
                catch { }

                // Removal comes after the close attempt, so broadcasts can still pick this socket
                // while it closes; the send loop skips it because its state is no longer Open.
                try { _connectedClients.TryRemove(clientId, out _); } catch { }
                pool.Return(buffer);
            }
        }

        // Pipe entry point
        public Task ProcessUIMessageFromPipeAsync(string command, string data)
            => ProcessUIMessage(command, data, null, true);

        /// <summary>
        /// Routes a lowercased command name to its handler with the raw data string. The socket
        /// argument is null when the call comes from the pipe. bUpdateSocket is true for the update
        /// socket and the pipe, false for the request socket; branches that reply pass it on to
        /// UIClient.SendCommandToClientAsync. Every exception, including from awaited handlers, is
        /// caught and logged, so a bad command never ends a read loop.
        /// </summary>
        private async Task ProcessUIMessage(string command, string data, WebSocket webSocket, bool bUpdateSocket)
        { 
            try
            {
             // ToLower uses the current culture; a null command throws here and ends up only in
             // the catch log below.
             command = command.ToLower();
                if (String.Equals(command, "getmetrics"))
                {
                    SendMetrics(webSocket);
                }
                else if (String.Equals(command, "hello"))
                {
                    // The reply names the socket kind the request came from: "UpdateSocket" for
                    // the update socket and pipe, "RequestSocket" for the request socket.
                    if (bUpdateSocket)
                        await UIClient.SendCommandToClientAsync("helloresponse", "UpdateSocket", bUpdateSocket);
                    else
                        await UIClient.SendCommandToClientAsync("helloresponse", "RequestSocket", bUpdateSocket);
                }
                else if (String.Equals(command, "getgames"))
                {
                    SendGames(webSocket);
                }
                else if (String.Equals(command, "getmatchinfo"))
                {
                    // getmatchinfo and getmetrics end in the same UIClient.UpdateGameMetrics call.
                    SendMatchInfo(webSocket);
                }
                else if (String.Equals(command, "getversion"))
                {
                   Logger.Log("Inside getversion" + data);
                    SendVersion(webSocket);
                }
                else if (String.Equals(command, "getwindowsize"))
                {
                    SendWindowSize(webSocket);
                }
                else if (String.Equals(command, "setcurrentgame"))
                {
                    UIClient.UISetCurrentGame(data);
                }
                else if (String.Equals(command, "getcurrentgame"))
                {
                    UIClient.SendCurrentGame();
                }
                else if (String.Equals(command, "getlastplayedgame"))
                {
                    UIClient.SendLastPlayedGame();
                }
                else if (String.Equals(command, "setactivetab"))
                {
                    UIClient.UISetActiveTab(data);
                }
                else if (String.Equals(command, "setactivepage"))
                {
                    UIClient.UISetActivePage(data);
                }
                else if (String.Equals(command, "gamedata"))
                {
                    UIClient.SendServiceRequest(command, data, false);
                }
                else if (String.Equals(command, "resetdata"))
                {
                    UIClient.UIResetData();
                }
                else if (String.Equals(command, "getsupportedgames"))
                {
                    UIClient.SendSupportedGames();
                }
                else if (String.Equals(command, "sendcomment"))
                {
                    UIClient.SendComment(command, data);
                }
                else if (String.Equals(command, "getupgradestatus"))
                {
                    UIClient.SendUpgradeStatus();
                }
                else if (String.Equals(command, "upgradebuild"))
                {
                    UIClient.UpgradeBuild();
                }
                else if (String.Equals(command, "appclosing"))
                {
                    // The service request goes out before shutdown starts. BeginShutdownAsync then
                    // closes every tracked socket, including the one this command arrived on.
                    UIClient.SendServiceRequest(command, data, false);
                    await BeginShutdownAsync().ConfigureAwait(false);
                }
                else if (String.Equals(command, "getgamedata"))
                {
                    UIClient.OnGameUpdateEvent(null, null);
                }
                else if (String.Equals(command, "getgameanalysisstrings"))
                {
                    LLMObject.SendAIAnalysisStrings(true);
                }
                else if (String.Equals(command, "getgameanalysis"))
                {
                    UIClient.GetAIAnalysisAsync(data, true);
                }
                else if (String.Equals(command, "setaimodel"))
                {
                    LLMObject.SetAIModel(data);
                }
                else if (String.Equals(command, "getsupportedaimodels"))
                {
                    LLMObject.GetSupportedAIModels();
                }
                else if (String.Equals(command, "getaimodel"))
                {
                    await UIClient.SendCommandToClientAsync("AIModel", LLMObject.GetAIModel(), bUpdateSocket);
                }
                else if (String.Equals(command, "airating"))
                {
                    UIClient.UploadAIRating(data);
                }
                else if (String.Equals(command, "setgamerlevel"))
                {
                    LLMObject.SetGamerLevel(data);
                }
                else if (String.Equals(command, "getsupportedgamerlevels"))
                {
                    LLMObject.GetSupportedGamerLevels();
                }
                else if (String.Equals(command, "getgamerlevel"))
                {
                    await UIClient.SendCommandToClientAsync("GamerLevel", LLMObject.GetGamerLevel(), bUpdateSocket);
                }
                else if (String.Equals(command, "setresponsevoice"))
                {
                    LLMObject.SetResponseVoice(data);
                }
                else if (String.Equals(command, "getsupportedresponsevoices"))
                {
                    LLMObject.GetSupportedResponseVoices();
                }
                else if (String.Equals(command, "getresponsevoice"))
                {
                    await UIClient.SendCommandToClientAsync("ResponseVoice", LLMObject.GetResponseVoice(), bUpdateSocket);
                }
                else if (String.Equals(command, "getwordcount"))
                {
                    await UIClient.SendCommandToClientAsync("WordCount", LLMObject.GetWordCount(), bUpdateSocket);
                }
                else if (String.Equals(command, "setwordcount"))
                {
                    LLMObject.SetWordCount(data);
                }
                else if (String.Equals(command, "getdisplayclassifier"))
                {
                    await UIClient.SendCommandToClientAsync("DisplayClassifier", LLMObject.GetDisplayClassifier(), bUpdateSocket);
                }
                else if (String.Equals(command, "setdisplayclassifier"))
                {
                    LLMObject.SetDisplayClassifier(data);
                }
                else if (String.Equals(command, "getdisplayversion"))
                {
                    await UIClient.SendCommandToClientAsync("DisplayVersion", LLMObject.GetDisplayVersion(), bUpdateSocket);
                }
                else if (String.Equals(command, "setdisplayversion"))
                {
                    LLMObject.SetDisplayVersion(data);
                }
                else if (String.Equals(command, "getqueryhistory"))
                {
                    await UIClient.SendCommandToClientAsync("QueryHistory", LLMObject.GetQueryHistory(), bUpdateSocket);
                }
                else if (String.Equals(command, "setqueryhistory"))
                {
                    LLMObject.SetQueryHistory(data);
                }
                else if (String.Equals(command, "uievent"))
                {
                    UIClient.UIEvent(command, data);
                }
                else if (String.Equals(command, "setdatacollection"))
                {
                    // Only the exact lowercase string "true" turns data collection on; "True", "1"
                    // or an empty string all select the restricted policy.
                    if (data == "true")
                    {
                        PrivacySetting.SetPolicy(PrivacyPolicy.Open);
                    }
                    else
                    {
                        PrivacySetting.SetPolicy(PrivacyPolicy.Restricted);
                    }
                }
                else if (String.Equals(command, "getdatacollection"))
                {
                    // Replies with the setDataCollection command carrying "true" or "false", the
                    // same strings setdatacollection accepts.
                    if (PrivacySetting.GetPolicy() == PrivacyPolicy.Open)
                    {
                        await UIClient.SendCommandToClientAsync("setDataCollection", "true", bUpdateSocket);
                    }
                    else
                        await UIClient.SendCommandToClientAsync("setDataCollection", "false", bUpdateSocket);
                }
                else if (String.Equals(command, "checkusername"))
                {
                    // The availability check is synchronous and finishes before the reply is sent.
                    if (CloudServer.IsUsernameAvailable(data))
                        await UIClient.SendCommandToClientAsync("usernameAvailable", "true", bUpdateSocket); 
                    else
                        await UIClient.SendCommandToClientAsync("usernameAvailable", "false", bUpdateSocket); 
                }
                else if (String.Equals(command, "createuser"))
                {
                    UIClient.CreateUser(command, data);
                }
                else if (String.Equals(command, "getuser"))
                {
                    UIClient.GetUser();
                }
                else if (String.Equals(command, "updateuser"))
                {
                    UIClient.UpdateUser(data);
                }
                else if (String.Equals(command, "changepassword"))
                {
                    UIClient.ChangePassword(data);
                }
                else if (String.Equals(command, "login"))
                {
                    // login and googlelogin share LoginUser; the command name passed along is what
                    // tells them apart.
                    UIClient.LoginUser(command, data);
                }
                else if (String.Equals(command, "googlelogin"))
                {
                    UIClient.LoginUser(command, data);
                }
                else if (String.Equals(command, "googlecreateuser"))
                {
                    UIClient.CreateUser(command, data);
                }
                else if (String.Equals(command, "logout"))
                {
                    UIClient.LogoutUser(data);
                }
                else if (String.Equals(command, "getreferallink"))
                {
                    UIClient.GetReferralLink();
                }
                else if (String.Equals(command, "getgameserviceid"))
                {
                    UIClient.GetGameServiceID(data);
                }
                else if (String.Equals(command, "setgameserviceid"))
                {
                    UIClient.SetGameServiceID(data);
                }
                else if (String.Equals(command, "getaiconversation"))
                {
                    UIClient.GetAIConversation(data);
                }
                else if (String.Equals(command, "searchaiconversation"))
                {
                    UIClient.SearchAIConversations(data);
                }
                else if (String.Equals(command, "renameaiconversation"))
                {
                    UIClient.RenameAIConversation(data);
                }
                else if (String.Equals(command, "deleteaiconversation"))
                {
                    UIClient.DeleteAIConversation(data);
                }
                else if (String.Equals(command, "getallaiconversations"))
                {
                    UIClient.GetAllAIConversations();
                }
                else if (String.Equals(command, "pinaiconversation"))
                {
                    UIClient.PinAIConversation(data);
                }
                else if (String.Equals(command, "unpinaiconversation"))
                {
                    UIClient.UnpinAIConversation(data);
                }
                else if (String.Equals(command, "getprompttopics"))
                {
                    UIClient.GetPromptTopics();
                }
                else if (String.Equals(command, "getprompts"))
                {
                    UIClient.GetPrompts(data);
                }
                else if (String.Equals(command, "executeprompt"))
                {
                    UIClient.ExecutePrompt(data);
                }
                else if (String.Equals(command, "cancelairesponse"))
                {
                    UIClient.CancelAIRequest(data);
                }
                else if (String.Equals(command, "updateaiconversationanswer"))
                {
                    UIClient.UpdateAIConversationAnswer(data);
                }
                else if (String.Equals(command, "addprompttopic"))
                {
                    UIClient.AddPromptTopic(data);
                }
                else if (String.Equals(command, "deleteprompttopic"))
                {
                    UIClient.DeletePromptTopic(data);
                }
                else if (String.Equals(command, "addprompt"))
                {
                    UIClient.AddPrompt(data);
                }
                else if (String.Equals(command, "deleteprompt"))
                {
                    UIClient.DeletePrompt(data);
                }
                else if (String.Equals(command, "editprompt"))
                {
                    UIClient.EditPrompt(data);
                }
                else
                {
                    // Unknown commands are logged with their data unredacted; every name in
                    // SensitiveCommands has its own branch, so those never reach this line.
                    Logger.Log("Unknown command: " + command + " Data: " + data);
                }

            }
            catch (Exception ex)
            {
                // The log label says Update Socket even when the call came from the request socket
                // or the pipe.
                Logger.Log("Update Socket Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Same receive, fragment and close handling as HandleUpdateSocketAsync, but each message
        /// is parsed as a flat map of string keys to string values. The dispatch runs with the
        /// update flag false, and the log line carries only the type, never the payload.
        /// </summary>
        private async Task HandleRequestSocketAsync(string clientId, WebSocket webSocket)
        {
            var pool = ArrayPool<byte>.Shared;
            var buffer = pool.Rent(128 * 1024);
            var messageBuilder = new StringBuilder(16 * 1024);
            var decoder = Encoding.UTF8.GetDecoder();

            WebSocketReceiveResult result = null;

            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    try
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                                                  .ConfigureAwait(false);
                    }
                    catch (WebSocketException ex)
                    {
                        Logger.Log("Request Socket WebSocketException: " + ex.Message);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    if (result.MessageType == WebSocketMessageType.Close) break;

                    // As on the update socket, binary frames are ignored and text fragments are
                    // joined until EndOfMessage.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var n = result?.Count ?? 0;
                        if (n > 0)
                        {
                            var chars = new char[decoder.GetCharCount(buffer, 0, n, result.EndOfMessage)];
                            decoder.GetChars(buffer, 0, n, chars, 0, result.EndOfMessage);
                            messageBuilder.Append(chars);
                        }

                        if (result.EndOfMessage)
                        {
                            var messageText = messageBuilder.ToString();
                            messageBuilder.Clear();

                            if (!string.IsNullOrWhiteSpace(messageText))
                            {
                                try
                                {
                                    // Accept either a "wrapped" envelope ({ type, data }) or flat JSON ({ type, game, source, ... })
                                    var root = JsonConvert.DeserializeObject<Dictionary<string, string>>(messageText);
                                    // A JSON literal null gives a null map and is skipped. Nested
                                    // objects or arrays as values cannot become strings and end in
                                    // the JSON error log below.
                                    if (root == null) continue;

                                    // Required routing key
                                    if (!root.TryGetValue("type", out var type) || string.IsNullOrWhiteSpace(type))
                                    {
                                        Logger.Log("Request Socket Error: missing 'type'");
                                        continue;
                                    }

                                    // Some UI payloads use "data", others send "game" or "tab" at the top level
                                    root.TryGetValue("data", out var payload);
                                    // The payload is taken from "data", then "game", then "tab",
                                    // each used only if the earlier ones are missing or blank. For
                                    // example, {"type":"setactivetab","tab":"stats"} yields
                                    // payload "stats", and {"type":"getgames"} yields an empty
                                    // string.
                                    if (string.IsNullOrWhiteSpace(payload) && root.TryGetValue("game", out var g)) payload = g;
                                    if (string.IsNullOrWhiteSpace(payload) && root.TryGetValue("tab", out var t)) payload = t;

                                    // A blank value that fell through every fallback is kept as
                                    // is; only a missing key becomes the empty string.
                                    if (payload == null) payload = "";

                                    Logger.Log("UI Request: " + type);

                                    // The type string is passed as received, and ProcessUIMessage
                                    // lowercases it, so "GetGames" and "getgames" reach the same
                                    // branch.
                                    await ProcessUIMessage(type, payload, webSocket, false).ConfigureAwait(false);
                                }
                                catch (JsonException ex)
                                {
                                    Logger.Log("Request Socket JSON Error: " + ex.Message);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Request Socket Error: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Echoes the peer's close status if a Close frame arrived, otherwise
                    // NormalClosure with "Closing"; errors during the close are ignored.
                    if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                        await webSocket.CloseAsync(result?.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                                                   result?.CloseStatusDescription ?? "Closing",
                                                   CancellationToken.None).ConfigureAwait(false);
                }
                catch { }

                try { _connectedRequestClients.TryRemove(clientId, out _); } catch { }
                pool.Return(buffer);
            }
        }

        /// <summary>
        /// Asks UIClient to refresh game metrics; the socket argument does not choose a target.
        /// </summary>
        private void SendMetrics(WebSocket webSocket)
        {
            UIClient.UpdateGameMetrics();

        }

        private void SendVersion(WebSocket webSocket)
        {
            UIClient.SendVersionInfo();
        }

        private void SendWindowSize(WebSocket webSocket)
        {
            UIClient.SendWindowSizeInfo();
        }

        /// <summary>
        /// Reads the RunAsAdmin flag from JSON restart options. Empty data gives true, and so does
        /// a parse failure, which is logged. Data that parses to null, such as the JSON literal
        /// null, gives false.
        /// </summary>
        private bool RunAsAdmin(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data)) return true;

                // Parsing needs data that maps onto RestartFlags; a non-JSON string throws and
                // takes the true-returning catch.
                var _restart = JsonConvert.DeserializeObject<RestartFlags>(data);
                if (_restart != null)
                    return _restart.RunAsAdmin;
            }
            catch (Exception ex)
            {
                Logger.Log("RunAsAdmin Error : " + ex.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the ShowApp flag from the same restart JSON, but every fallback here gives false:
        /// empty data, a parse failure and a null result.
        /// </summary>
        private bool ShowApp(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data)) return false;

                var _restart = JsonConvert.DeserializeObject<RestartFlags>(data);
                if (_restart != null)
                    return _restart.ShowApp;
            }
            catch (Exception ex)
            {
                Logger.Log("ShowApp Error : " + ex.Message);
                return false;
            }
            return false;
        }


        /// <summary>
        /// Serves getgames through UIClient.GetLastUpdate.
        /// </summary>
        private void SendGames(WebSocket webSocket)
        {
            UIClient.GetLastUpdate();
            return;
        }



        /// <summary>
        /// Serves getmatchinfo with the same metrics update that getmetrics uses.
        /// </summary>
        private void SendMatchInfo(WebSocket webSocket)
        {
            UIClient.UpdateGameMetrics();
        }
    }
}
