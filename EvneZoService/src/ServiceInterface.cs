/*
 * Client side of the link between this process and a local service. Requests travel over one
 * static WebSocket to localhost. SendCommandToService serializes a ServiceRequest as JSON, sends
 * it, reads the whole reply into a shared buffer, and accepts it only when the ServiceResponse has
 * returnCode 0 and the matching request number. GetDataFromService connects first and then sends a
 * command with no data. A lock lets only one request run at a time, so the shared buffer and the
 * counter serve one call at a time; a separate method connects a named pipe that the send and read
 * methods do not use.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Net.WebSockets;
using System.Threading;

//
// ServiceInterface - For communicating with PRINOLIX Service
//

namespace EvneZoService
{
    public static class ServiceInterface

    {
        /// <summary>
        /// Set only by ConnectToServiceold.
        /// </summary>
        private static NamedPipeClientStream pipeClient; // Client side named pipe
        /// <summary>
        /// Shared by every call; ConnectToService replaces it when it can no longer connect.
        /// </summary>
        private static ClientWebSocket client;           // Client side web socket

        /// <summary>
        /// Receives every reply. A reply longer than its 2,000,000 bytes makes
        /// ReadMessageSynchronously return 0, so that request fails.
        /// </summary>
        private static byte[] responseBuffer = new byte[2000000];

        private static readonly object _syncObject = new object();      // Syn lock obkject
        /// <summary>
        /// Incremented inside the lock before each request and compared with the reply's
        /// requestNumber. As a uint, it wraps to 0 after its maximum.
        /// </summary>
        private static uint requestNumber = 0;

        /// <summary>
        /// Connects a named pipe whose name ends in this process's id. Connect with no timeout
        /// waits until the server end exists, and failures are only logged.
        /// </summary>
        public static void ConnectToServiceold()
        {
            try
            {

                var processid = Process.GetCurrentProcess().Id.ToString();
                pipeClient = new NamedPipeClientStream(".", "PerformanceLabsServicePipe" + processid, PipeDirection.InOut);
                Logger.Log("Connecting to pipe");
                pipeClient.Connect();
                Logger.Log("Pipe connected");
                

            }
            catch (Exception e)
            {
                Logger.Log("ConnectToService: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true at once when the socket is already open. Otherwise it blocks on the connect
        /// and reports whether the socket ended up open; errors are logged and give false.
        /// </summary>
        public static bool ConnectToService()
        {
            
            bool bSuccess = false;
            try
            {
                if (client != null && client.State == WebSocketState.Open)
                {
                    return true;
                }
                // Initialize the WebSocket client
                int port = 5004;
                Uri serverUri = new Uri("ws://localhost:" + port.ToString() + "/ws/");
                // A ClientWebSocket can be connected only once, so a socket that has been closed
                // or has failed is replaced by a new one.
                if (client == null || client.State != WebSocketState.None)
                    client = new ClientWebSocket();
                // GetResult blocks the calling thread until the handshake finishes, and rethrows
                // any connect error into the catch below.
                client.ConnectAsync(serverUri, CancellationToken.None).GetAwaiter().GetResult();

                Console.WriteLine("Connected to the WebSocket server");
                Logger.Log("Connected to the WebSocket server");

               
                // Check if the connection is established
                if (client.State == WebSocketState.Open)
                {
                    bSuccess = true;
                    Logger.Log("WebSocket connection is open");
                }
                else
                {
                    Logger.Log("WebSocket connection is not open");
                }

            } catch (Exception e)
            {
                Logger.Log("ConnectToService: " + e.Message);
            }

            return bSuccess;
        }





        /// <summary>
        /// Connects if needed, then sends command with "None" as its data. The result of
        /// ConnectToService is not checked here; a failed connect shows up as a failed send, and
        /// response is then "failure".
        /// </summary>
        public static bool GetDataFromService(string command, out string response)
        {
          
            try
            {
                

                ConnectToService();
                if (!SendCommandToService(command, "None", out response))
                {
                    Logger.Log("GetDataFromService: Trying to reconnect, respone: " + response);
                    response = "failure";
                    return false;
                }
                
 

            } catch (Exception e)
            {
                Logger.Log("GetDataFromService Error: " + e.Message);
                response = "failure";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Sends the whole message as one binary frame and blocks until it is written. Returns
        /// false without sending when the socket is not open.
        /// </summary>
        private static bool SendMessageSynchronously(byte[] messageBytes)
        {
            bool bSuccess = false;
            try
            {
                var buffer = new ArraySegment<byte>(messageBytes);
                if (client.State != WebSocketState.Open)
                {
                    Logger.Log("SendMessageSynchronously: Connection is not open");
                    return false;
                }
                client.SendAsync(buffer, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();

                bSuccess = true;


            } catch (Exception e)
            {
                Logger.Log("SendMessageSynchronously: " + e.Message);
            }
            return bSuccess;
        }




        /// <summary>
        /// Reads frames until the end of the message and decodes each into text. It then writes the
        /// whole message back into readbuffer and returns its byte count, or 0 on any error.
        /// </summary>
        private static int ReadMessageSynchronously(byte[] readbuffer, int length)
        {
            int bytesRead = 0;
            try
            {

                var receiveBuffer = new ArraySegment<byte>(readbuffer, 0, length);

                // Read from the WebSocket using ClientWebSocket
                StringBuilder messageBuilder = new StringBuilder();

                WebSocketReceiveResult result;
                do
                {
                    // Each frame lands at offset 0 and overwrites the previous one, which is why
                    // the text is collected in messageBuilder first.
                    result = client.ReceiveAsync(receiveBuffer, CancellationToken.None).GetAwaiter().GetResult();
                    messageBuilder.Append(Encoding.UTF8.GetString(readbuffer, 0, result.Count));
                } while (!result.EndOfMessage);

                string message = messageBuilder.ToString();

                // Convert received message to byte array if needed
                byte[] receivedBytes = Encoding.UTF8.GetBytes(message);
                // If the full message is longer than readbuffer, Array.Copy throws; the catch logs
                // it and 0 is returned.
                Array.Copy(receivedBytes, readbuffer, receivedBytes.Length);

                bytesRead = receivedBytes.Length;

            } catch (Exception e)
            {
                Logger.Log("ReadMessageSynchronously: " + e.Message);
            }


            return bytesRead;

        }






        //
        // Called when a user has clicked on a button or process needs service data.
        // 
        // Mutex lock is needed since we can only handle one pending request at a time to the service
        // because the service is not multi-threaded.  Eventually this mutex might only be needed for process
        // polling code in the event we have two UI initiated calls involving the service.
        //


        public static bool SendCommandToService(string command, string commanddata, out string response, bool bWait = true)
        {
            // The lock covers the counter, the send and the read together, so no other call can
            // send or read between this call's send and its read.
            lock (_syncObject)
            {

                try
                {

                    requestNumber++;

                    Logger.Log(String.Format("IU Send Command To Service :{0}  Request number {1}.", command, requestNumber));

                    // bWait reaches the service as the request's Wait flag.
                    ServiceRequest cmd = new ServiceRequest(command, commanddata, requestNumber, bWait);
                    uint savenr = requestNumber;
                    string jsoncommand = Newtonsoft.Json.JsonConvert.SerializeObject(cmd);
                
                    SendMessageSynchronously(Encoding.UTF8.GetBytes(jsoncommand));

                    // The messages can be large, so we can't use normal BeginRead.

                    int length = ReadMessageSynchronously(responseBuffer, responseBuffer.Length);

                    // A length of 0 covers both a receive error and a reply too large for
                    // responseBuffer.
                    if (length == 0)
                    {
                        response = "failure";
                        Logger.Log("SendCommandToService: No data read from pipe");
                        return false;
                    }

                    string jsonresponse = Encoding.UTF8.GetString(responseBuffer, 0, length);
                
                    // A JSON null reply deserializes to null; the next line then throws into the
                    // catch, which gives failure.
                    ServiceResponse theresponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceResponse>(jsonresponse);

                    // A reply whose number differs from the one just sent is rejected even when
                    // its returnCode is 0.
                    if (theresponse.returnCode != 0 || theresponse.requestNumber != savenr)
                    {
                        response = "failure";
                        Logger.Log("SendCommandToService failure return code: " + String.Format("{0} Request number ", theresponse.returnCode) + String.Format("{0} Response number {1} ", savenr, theresponse.requestNumber));
                        return false;
                    }

                    // Only responseData is handed back; the other fields serve just the checks
                    // above.
                    response = theresponse.responseData;

                    Logger.Log(String.Format("IU Send Command To Service :{0}  Request number {1} Completed successfully.", command, savenr));

                }
                catch (Exception e)
                {
                    Logger.Log("SendCommandToService: " + e.Message);
                    response = "failure";
                    return false;
                }

            }




            return true;


        }

    

    }
}
