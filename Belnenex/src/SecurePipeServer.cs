/*
 * Accepts named-pipe clients in a loop and gives each connection its own detached task. The task
 * reads newline-ended JSON envelopes, caps their length and checks the HMAC-SHA256 signature, the
 * timestamp window and replay. It then unwraps a UIMessage payload and passes it to the
 * WebSocketServer. Each connection is registered with that server while it is open, and the
 * signature cache is shared by every connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Belnenex
{
    public sealed class SecurePipeServer
    {
        /// <summary>
        /// Every pipe instance uses this name; MaxAllowedServerInstances lets several clients be
        /// connected at once.
        /// </summary>
        private const string PipeName = "EvneZoPipe";
        /// <summary>
        /// Limit is measured in characters of one line, and it is checked while the line is read,
        /// so no more than that is buffered.
        /// </summary>
        private const int MaxMessageSize = 64 * 1024; // 64KB guard

        private readonly WebSocketServer _server;   // reuse your existing handler
        /// <summary>
        /// Key for HMAC-SHA256; clients must sign with the same bytes.
        /// </summary>
        private readonly byte[] _secret;
        /// <summary>
        /// Maps each accepted signature to its expiry in Unix seconds, which is its timestamp plus
        /// 300. Ordinal comparison fits Base64 text, which is case-sensitive.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _seenSignatures = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        public SecurePipeServer(WebSocketServer server, byte[] secret)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _secret = secret ?? throw new ArgumentNullException(nameof(secret));
        }

        // Runs forever; use the token to stop.
        public async Task RunAsync(CancellationToken ct)
        {
            // A new pipe instance is made for each client, because a connected instance belongs to
            // its handler.
            while (!ct.IsCancellationRequested)
            {
                var pipe = CreateSecurePipe();
                try
                {
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                    // Not awaited, so the loop goes back to waiting for the next client at once.
                    // The handler catches its own errors and disposes the pipe.
                    _ = HandleClientAsync(pipe, ct); // detach per-connection
                }
                catch (OperationCanceledException)
                {
                    // The pipe never reached a handler, so it is disposed here before the loop
                    // ends.
                    pipe.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log("SecurePipeServer.RunAsync error: " + ex.Message);
                    // Any other accept error drops only this instance and moves on to the next
                    // loop pass.
                    pipe.Dispose();
                    // Loop continues to accept new connection
                }
            }
        }

        private NamedPipeServerStream CreateSecurePipe()
        {
            // Pipe ACLs and message mode exist on Windows only; elsewhere the HMAC check stands alone.
            if (!OperatingSystem.IsWindows())
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            // 1) Restrict who can connect at the pipe ACL layer:
            var pipeSecurity = new PipeSecurity();
            // Allow SYSTEM full control
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));


            // Authenticated users may read and write but do not get the full control that SYSTEM
            // has.
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            // 2) Create the pipe with that ACL
            var pipe = new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous);

            // The ACL is applied after the pipe is created, alongside the two rules above.
            pipe.SetAccessControl(pipeSecurity);

            return pipe;
        }

        /// <summary>
        /// Serves one connection until the client disconnects, the stream ends, a line is too long,
        /// cancellation is requested or an exception escapes.
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            var conn = new PipeConnection(pipe);
            // The connection stays registered until the finally block unregisters it by conn.Id,
            // on every exit path.
            _server.RegisterPipeClient(conn);

            try
            {
                // Disposing the reader also disposes the pipe, so the Dispose in finally is a
                // second call, wrapped in try.
                using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8);

                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    var line = await ReadLineLimitedAsync(reader, MaxMessageSize).ConfigureAwait(false);
                    // A null line means the stream ended with nothing buffered.
                    if (line == null) break;

                    // With the 65536 limit, the reader stops at 65538 characters; a
                    // 65537-character line ended by a newline also exceeds the limit. Both cases
                    // close the connection.
                    if (line.Length > MaxMessageSize)
                    {
                        Logger.Log("[Pipe] Message too large, closing connection.");
                        break;
                    }

                    // Malformed JSON throws here, and the outer catch then ends the whole
                    // connection.
                    SignedMessage envelope = JsonConvert.DeserializeObject<SignedMessage>(line);
                    if (envelope == null)
                    {
                        Logger.Log("[Pipe] Invalid envelope.");
                        await conn.SendAsync("ERROR: Invalid envelope").ConfigureAwait(false);
                        continue;
                    }

                    // A bad signature, an unsupported command or an empty payload gets an error
                    // reply, but the connection stays open for the next line.
                    if (!ValidateSignedMessage(envelope))
                    {
                        Logger.Log("[Pipe] Invalid signature.");
                        await conn.SendAsync("ERROR: Invalid signature").ConfigureAwait(false);
                        continue;
                    }

                    // Only trust the SignedMessage here: Command == "UIMessage"
                    if (!string.Equals(envelope.Command, "UIMessage", StringComparison.OrdinalIgnoreCase))
                    {
                        await conn.SendAsync("ERROR: Unsupported command").ConfigureAwait(false);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(envelope.Payload))
                    {
                        await conn.SendAsync("ERROR: Empty payload").ConfigureAwait(false);
                        continue;
                    }

                    // The payload is itself JSON, parsed only after its signature has been
                    // checked.
                    var uiMessage = JsonConvert.DeserializeObject<UIMessage>(envelope.Payload);

                    if (uiMessage == null)
                    {
                        await conn.SendAsync("ERROR: Invalid UIMessage").ConfigureAwait(false);
                        continue;
                    }
                    
                    Logger.Log($"[Pipe] UIMessage Command={uiMessage.CommandType}, Data={uiMessage.Data}");
                    // A null Data is passed on as an empty string.
                    await _server.ProcessUIMessageFromPipeAsync(uiMessage.CommandType,uiMessage.Data ?? "").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("SecurePipeServer.HandleClientAsync error: " + ex.Message);
            }
            finally
            {
                _server.UnregisterPipeClient(conn.Id);

                try { pipe.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Reads one character at a time so no more than max + 2 characters are held. A trailing
        /// "\r" before "\n" is dropped, and a final line with no newline is still returned.
        /// </summary>
        private static async Task<string> ReadLineLimitedAsync(StreamReader reader, int max)
        {
            var sb = new System.Text.StringBuilder();
            var buf = new char[1];
            while (true)
            {
                int n = await reader.ReadAsync(buf, 0, 1).ConfigureAwait(false);
                if (n == 0) return sb.Length == 0 ? null : sb.ToString();
                if (buf[0] == '\n')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                    return sb.ToString();
                }
                sb.Append(buf[0]);
                // The over-long text is returned rather than thrown, so the caller can see its
                // length is greater than max and close the connection.
                if (sb.Length > max + 1) return sb.ToString();
            }
        }

        /// <summary>
        /// Accepts only when the timestamp is within 300 seconds of now, the signature matches, and
        /// the signature is not already in the cache. With now = 1000, a Timestamp of 1301 or 699
        /// is rejected and 700 passes.
        /// </summary>
        private bool ValidateSignedMessage(SignedMessage msg)
        {
            if (msg == null) return false;

            // Replay protection: 5 minutes
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The age is checked here; accepted envelopes are remembered until they expire, so the
            // same envelope is rejected inside the window.
            if (Math.Abs(now - msg.Timestamp) > 300)
                return false;

            // The fields are joined with no separator in this order. For example, "UIMessage",
            // "{}", 12345 and "n1" give "UIMessage{}12345n1", so a client must build exactly the
            // same string.
            string toSign = msg.Command + msg.Payload + msg.Timestamp + msg.Nonce;

            using var hmac = new System.Security.Cryptography.HMACSHA256(_secret);
            byte[] raw = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(toSign));
            string computed = Convert.ToBase64String(raw);

            // The Base64 of the computed hash must match the sent Signature exactly.
            if (!string.Equals(computed, msg.Signature, StringComparison.Ordinal))
                return false;

            // Expired entries are purged on each call, so the cache holds only signatures that are
            // still inside their window.
            foreach (var kv in _seenSignatures)
                if (kv.Value < now) _seenSignatures.TryRemove(kv.Key, out _);
            // TryAdd fails when the signature is already present, so a repeated envelope is
            // rejected until its entry expires.
            return _seenSignatures.TryAdd(msg.Signature, msg.Timestamp + 300);
        }
    }
}
