using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belnenex
{
    /// <summary>
    /// The program's service: starts the data grabber, the UI server and the service port, and
    /// routes every service request to the handler that does its work.
    /// </summary>
    public class PCLabsMain
    {
        // The service library connects to ws://localhost:5004/ws/; HttpListener matches the Host
        // header, so both loopback names are listened on.
        public static readonly string[] ServicePortPrefixes = { "http://127.0.0.1:5004/ws/", "http://localhost:5004/ws/" };

        private static DataGrabber dataGrabber;
        private static StartUpdater startUpdater;
        private static HttpListener serviceListener;

        /// <summary>
        /// Holds until app closing has shut the program down.
        /// </summary>
        public static bool NotStopped { get; private set; } = true;

        public void OnStart(string[] args)
        {
            dataGrabber = new DataGrabber();
            startUpdater = new StartUpdater();
            GameDetector.Start();
            try
            {
                serviceListener = new HttpListener();
                foreach (string prefix in ServicePortPrefixes)
                    serviceListener.Prefixes.Add(prefix);
                serviceListener.Start();
                _ = Task.Run(ServicePortLoop);
                Logger.Log("Service port started at " + ServicePortPrefixes[0]);
            }
            catch (Exception ex)
            {
                Logger.Log("Service port failed to start: " + ex.Message);
            }
        }

        public static bool IsServerReady()
        {
            return WebSocketServer.IsListening;
        }

        /// <summary>
        /// Runs one service request. Returns ("success", payload) when it worked, else
        /// ("failure", reason) or the handler's own status.
        /// </summary>
        public static (string, string) ProcessRequest(string request, string requestData = "", bool bWait = false)
        {
            try
            {
                string name = (request ?? "").ToLower();
                if (name == "gamedata")
                    return Result(GameData.StoreGameData(requestData));
                if (dataGrabber == null)
                    return ("failure", "Service not started");

                switch (name)
                {
                    case "systemmetrics":
                        return ("success", dataGrabber.SerializeSystemMetrics());
                    case "getupgradeurl":
                        string upgrade = dataGrabber.GetUpgradeInfo(requestData);
                        return (upgrade == "failure" ? "failure" : "success", upgrade);
                    case "compmatchdata":
                    case "matchdata":
                    case "llmclassifier":
                    case "gameplayanalysiscomplete":
                    case "airating":
                        return dataGrabber.SendRequest(name, requestData, bWait);
                    case "uievent":
                        return Result(dataGrabber.SendUIEvent(name, requestData));
                    case "sendcomment":
                        string comment = dataGrabber.SendComment(requestData);
                        return (comment, comment);
                    case "resetdata":
                        return Result(dataGrabber.ResetData());
                    case "appclosing":
                        bool closed = dataGrabber.AppClosing(requestData);
                        Stop();
                        return Result(closed);
                    case "createuser":
                        return dataGrabber.CreateUserAccount(requestData);
                    case "login":
                        return dataGrabber.LoginUserAccount(requestData);
                    case "googlelogin":
                    case "googlecreateuser":
                        return dataGrabber.GoogleLoginUserAccount(requestData);
                    case "updateuser":
                        return dataGrabber.UpdateUser(requestData);
                    case "changepassword":
                        return dataGrabber.ChangeUserAccountPassword(requestData);
                    case "getreferrallink":
                        return dataGrabber.GetReferralLink();
                }
                Logger.Log("ProcessRequest: unknown request " + request);
                return ("failure", "Unknown request: " + request);
            }
            catch (Exception ex)
            {
                Logger.Log("ProcessRequest " + request + " Error: " + ex.Message);
                return ("failure", ex.Message);
            }
        }

        private static (string, string) Result(bool ok)
        {
            return ok ? ("success", "") : ("failure", "");
        }

        private static void Stop()
        {
            try { serviceListener?.Stop(); } catch { }
            NotStopped = false;
        }

        /// <summary>
        /// The service port: each binary message is a ServiceRequest, answered by a
        /// ServiceResponse with the same request number.
        /// </summary>
        private static async Task ServicePortLoop()
        {
            while (serviceListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await serviceListener.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                _ = Task.Run(() => ServeServiceClient(context));
            }
        }

        private static async Task ServeServiceClient(HttpListenerContext context)
        {
            try
            {
                WebSocket socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
                var buffer = new byte[64 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        break;
                    }

                    var response = new ServiceResponse(0, 1, "failure");
                    try
                    {
                        var request = JsonConvert.DeserializeObject<ServiceRequest>(Encoding.UTF8.GetString(message.ToArray()));
                        response.requestNumber = request.requestNumber;
                        var (status, payload) = ProcessRequest(request.Request, request.RequestData, request.Wait);
                        response.returnCode = status == "success" ? 0 : 1;
                        response.responseData = payload;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Service port: bad request: " + ex.Message);
                    }
                    byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
                    await socket.SendAsync(new ArraySegment<byte>(reply), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Service port client: " + ex.Message);
            }
        }
    }
}
