/*
 * Acts as the client for a remote HTTP API: it uploads device metrics and configuration, runs
 * account commands, and sends generic requests whose replies can be routed to registered
 * callbacks. Every request URL starts from one static prefix, which the static constructor chooses
 * once from the build branch and then passes through SettingFile.Read. Each call opens its own
 * HttpClient. Most synchronous wrappers block on SendCloudCommand or GetCloudInfo, which return
 * (response body, "success") on a 2xx status and ("", error body) otherwise. The app-info,
 * metrics, config and attribute uploads do nothing unless PrivacySetting reports the Open policy;
 * the account, query and command methods do not check the policy.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Xml.Serialization;
using static Belnenex.Auth;

namespace Belnenex
{
    public static class CloudServer
    {
        /// <summary>
        /// Prefix used when the branch is a release branch; the static constructor can replace it
        /// before any method reads it.
        /// </summary>
        static string  apiUrlprefix = "https://metrics-api.brightpath.example";
        static string  apiBetaUrlprefix = "https://metrics-api-beta.brightpath.example";

        static Mutex mut = new Mutex();
        /// <summary>
        /// Maps a request name to the callback that ProcessResponse runs when a fire-and-forget
        /// request finishes; a concurrent dictionary lets registration and lookups from thread-pool
        /// continuations happen on different threads.
        /// </summary>
        private static ConcurrentDictionary<string, Action<string, string, string>> responseHandlers = new ConcurrentDictionary<string, Action<string, string, string>>();

        /// <summary>
        /// Runs once, before the first use of any member, so the prefix it settles on applies to
        /// every request for the life of the process.
        /// </summary>
        static CloudServer()
        {

            VersionInfo versionInfo = new VersionInfo();

            // string.Contains here is ordinal and case-sensitive, so a branch named "release" or
            // "Beta" selects the beta prefix.
            if (!versionInfo.Branch.Contains("Release"))
            {
                apiUrlprefix = apiBetaUrlprefix;
            }
            // The prefix chosen so far is passed as the second argument, and whatever
            // SettingFile.Read returns becomes the prefix for all later URLs.
            apiUrlprefix = SettingFile.Read("CloudServerURL.txt", apiUrlprefix);

        }

        /// <summary>
        /// Serializes the whole AppInfo and posts it. There is no try/catch, so network errors and
        /// timeouts reach the awaiting caller as a faulted task. On completion the response body is
        /// read but not logged or returned, so the caller learns nothing about the outcome.
        /// </summary>
        public static async Task SendAppInfo(AppInfo appinfo)
        {
            string url;

            url = apiUrlprefix + "/api/Metrics/AddMetrics";
            // The URL is built first, but nothing is sent unless the policy is exactly Open.
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
                return;

            using (HttpClient client = new HttpClient())
            {

                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var sendcontent = JsonConvert.SerializeObject(appinfo);
                HttpContent httpcontent = new StringContent(sendcontent);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Posts an already-serialized JSON string without changing it, so the caller must supply
        /// valid JSON. Unlike the other uploads, it logs each step, the status code and the body,
        /// and it catches every exception, so a failed send never faults the returned task.
        /// </summary>
        public static async Task SendSystemMetrics(string strSystemMetrics)
        {
            string url;

            url = apiUrlprefix + "/api/Metrics/AddSystemMetrics";
            Logger.Log("Inside SendSystemMetrics", null);
            // If we exclude details, we can use open to send info, but only with just high level info
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
            {
                Logger.Log("Privacy Policy is not Open", null);
                return;
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {

                    client.DefaultRequestHeaders
                            .Accept
                            .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The string goes out as the body exactly as given; the content type is then
                    // set to JSON below.
                    HttpContent httpcontent = new StringContent(strSystemMetrics);
                    httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();

                        Logger.Log("SendSystemMetrics call successful:", null);
                        Logger.Log(responseBody, null);
                    }
                    else
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                        Logger.Log($"SendSystemMetrics call failed with status code: {response.StatusCode}", null);
                        Logger.Log(responseBody, null);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log("SendSystemMetrics: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Posts the config JSON as given and logs the status and body. Without a try/catch,
        /// network errors and timeouts propagate to the caller.
        /// </summary>
        public static async Task SendSystemConfig(string systemconfig)
        {
            string url;

            url = apiUrlprefix + "/api/Metrics/SystemConfig";
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
                return;

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));

                HttpContent httpcontent = new StringContent(systemconfig);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();

                        Logger.Log("SendSystemConfig call successful:", null);
                        Logger.Log(responseBody, null);
                    }
                    else
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                        Logger.Log($"SendSystemConfig call failed with status code: {response.StatusCode}", null);
                        Logger.Log(responseBody, null);

                    }
                }
            }
        }
        //User creation and authentication
        public static (string,string) SendAccountCommand(string usercommand,string struserAccount)
        {
            // Status starts as "Error" and becomes "success" only after a 2xx response; every
            // return path hands back this status together with a message.
            string url = apiUrlprefix + "/api/Auth/register";
            string responseString = "";
            string status = "Error";

            try 
            {
                // ToLower makes the match case-insensitive, so "Login" posts to the login route.
                // Any other command returns ("Error", message) without sending anything. A null
                // command throws inside the try and ends in the catch.
                switch (usercommand.ToLower())
                {
                    case "create":
                        url = apiUrlprefix + "/api/Auth/register";
                        break;
                    case "reset-password":
                        url = apiUrlprefix + "/api/Auth/send-reset";
                        break;
                    case "login":
                        url = apiUrlprefix + "/api/Auth/login";
                        break;
                    case "googlelogin":
                        url = apiUrlprefix + "/api/Auth/login-google";
                        break;
                    case "updateuser":
                        url = apiUrlprefix + "/api/Auth/update-user";
                        break;
                    default:
                        Logger.Log("SendCreateUser: Invalid command", null);
                        return (status, "SendCreateUser: Invalid command");

                }

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpContent httpcontent = new StringContent(struserAccount, System.Text.Encoding.UTF8, "application/json");
                    // Blocks the calling thread until the post completes.
                    HttpResponseMessage response = client.PostAsync(url, httpcontent).GetAwaiter().GetResult();

                    // The body is parsed as a JSON string value, so a quoted body such as
                    // "\"sent\"" yields sent. A body that is a JSON object or array makes
                    // Newtonsoft throw here, before the status check, and the catch then returns
                    // ("Error", exception message) even if the HTTP call succeeded.
                    responseString = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());

                    if (response.IsSuccessStatusCode)
                    {
                        status = "success";
                        // Reads the body a second time for the log entry.
                        Logger.Log("SendAccountCommand success: " + response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), null);
                    }
                    else
                    {
                        // Status is still "Error" at this point, so this log line shows that word
                        // rather than the HTTP status code.
                        Logger.Log("SendCreateUser failed: " + status, null);
                    }
                    return (status, responseString);
                }
            }
            catch (Exception ex)
            {
                // Covers network errors, timeouts, parse failures and a null command; the message
                // returned is the exception text.
                Logger.Log("SendCreateUser exception: " + ex.Message, null);
                return (status, ex.Message);
            }
        }
        //Generate Referral link
       public static string GenerateReferralLink(string guid, string branch)
        {
            // Define the base URL for your solution website
            string siteUrl = "https://invites.brightpath.example";

            // Construct the URL with query parameters
            string referralLink = $"{siteUrl}?guid={Uri.EscapeDataString(guid)}&branch={Uri.EscapeDataString(branch)}";

            // Return the final URL
            return ("Brightpath Friend Referral Link: " + referralLink);
        }

        /// <summary>
        /// Returns true only when the call gets a 2xx status and the parsed body's available member
        /// equals true. A non-2xx status, a JSON null body or any exception all return false, so a
        /// caller cannot tell a taken name from a failed call.
        /// </summary>
        public static bool IsUsernameAvailable(string username)
        {
            try
            {
                // The username is escaped for the query string, so "a b" is sent as "a%20b".
                string url = apiUrlprefix + "/api/Auth/check-username?username=" + Uri.EscapeDataString(username);
                using (var client = new HttpClient())
                {
                    var response = client.GetAsync(url).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log($"CheckUsername failed: {response.StatusCode}", null);
                        return false;
                    }

                    var result = JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    // The null-conditional keeps a body of literal null from throwing; the
                    // comparison is then false.
                    return result?.available == true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("IsUsernameAvailable exception: " + ex.Message, null);
                return false; // Default to unavailable on error
            }
        }

        /// <summary>
        /// Posts the account JSON to the CreateUser command through SendCloudCommand and blocks
        /// until it finishes. It returns the response body on a 2xx status and "" otherwise;
        /// exceptions propagate because there is no try/catch.
        /// </summary>
        public static string SendCreateUserOld(string userAccount)
        {
            string command = "CreateUser";
            var result = SendCloudCommand(userAccount, command);

            // The first GetResult waits for the task; later GetResult calls read the stored tuple
            // from the completed task and send no second request.
            result.GetAwaiter().GetResult();

            var returnvalue = result.GetAwaiter().GetResult();

            return returnvalue.Item1;
        }


        /// <summary>
        /// Same blocking pattern and return value as SendCreateUserOld, sent to the UpdateUser
        /// command instead.
        /// </summary>
        public static string SendUpdateUser(string userAccount)
        {

            string command = "UpdateUser";
            var result = SendCloudCommand(userAccount, command);

            result.GetAwaiter().GetResult();

            var returnvalue = result.GetAwaiter().GetResult();

            return returnvalue.Item1;
        }

        /// <summary>
        /// Policy-gated upload that posts the given JSON string to the attribute-list endpoint. The
        /// outcome is not reported, and exceptions propagate to the caller.
        /// </summary>
        public static async Task SendAttributeList(string systemconfig)
        {
            string url;

            url = apiUrlprefix + "/api/Metrics/AddAttributeList";
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
                return;

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpContent httpcontent = new StringContent(systemconfig);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Same as SendAttributeList, but sent to the single-attribute endpoint.
        /// </summary>
        public static async Task SendAttribute(string systemconfig)
        {
            string url;

            url = apiUrlprefix + "/api/Metrics/AddAttribute";
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
                return;

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpContent httpcontent = new StringContent(systemconfig);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Posts a GuidStruct carrying sysGuid to the endpoint named by command and returns its
        /// outcome. For example, a 2xx gives (body, "success"), while a 404 gives ("", error body).
        /// It uses HttpClient's default timeout, and network exceptions propagate.
        /// </summary>
        public static async Task<(string returnstring, string returnmessage)> GetCloudInfo(string sysGuid, string command)
        {
            string url;

            string returnstring = "";
            string returnmessage = "failure";

            url = apiUrlprefix + "/api/Metrics/";
            // The command is appended without escaping, so it must be a plain endpoint name.
            url += command;

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var sendcontent = JsonConvert.SerializeObject(new GuidStruct { Guid = sysGuid });
                var httpcontent = new StringContent(sendcontent);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        returnstring = await response.Content.ReadAsStringAsync();
                        returnmessage = "success";
                    }
                    else
                    {
                        returnmessage = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            return (returnstring, returnmessage);
        }

        /// <summary>
        /// Central helper for most commands: datatosend must already be JSON and is posted
        /// unchanged, with a 120-second limit. Callers should test Item2 against "success", because
        /// a failed status returns the server's error body rather than the word "failure". A
        /// timeout or network error is thrown to the awaiting caller instead of being returned.
        /// </summary>
        public static async Task<(string, string)> SendCloudCommand(string datatosend, string command)
        {
            string url;

            string returnstring = "";
            string returnmessage = "failure";

            url = apiUrlprefix + "/api/Metrics/";
            url += command;

            using (HttpClient client = new HttpClient()
            { Timeout = TimeSpan.FromSeconds(120) }) // Set timeout to 120 seconds
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var sendcontent = datatosend;
                var httpcontent = new StringContent(sendcontent);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        returnstring = await response.Content.ReadAsStringAsync();
                        returnmessage = "success";

                    }
                    else
                    {
                        returnmessage = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            return (returnstring, returnmessage);

        }

        /// <summary>
        /// Blocks on GetCloudInfo with the GetSystemConfigGuid command and returns the same (body,
        /// message) tuple.
        /// </summary>
        public static (string returnstring, string returnmessage) GetSystemConfig(string sysGuid)
        {
            string command = "GetSystemConfigGuid";
            var result = GetCloudInfo(sysGuid, command);

            string returnmessage = "";

            // Reads the message from the task; the next GetResult returns the same stored tuple
            // rather than sending again.
            returnmessage = result.GetAwaiter().GetResult().returnmessage;

            var returnvalue = result.GetAwaiter().GetResult();

            return returnvalue;

        }

        /// <summary>
        /// A non-null branch is prefixed directly, e.g. branch "Beta" requests
        /// "BetaEvneZoSetup.exe"; no separator is added.
        /// </summary>
        public static string GetUpgradeURL(string sysGuid, string branch = null)
        {
            string command = "GetUpgradeURL";
            UpgradeRequest request = new UpgradeRequest();

            request.Guid = sysGuid;
            request.Filename = "EvneZoSetup.exe";
            if (branch != null)
                request.Filename = branch + request.Filename;
            // The build date is sent as the installed version. The method returns Item1, which is
            // the server's reply on a 2xx status and "" otherwise.
            request.InstalledVersion = BuildInfo.BuildDate;
            var result = SendCloudCommand(JsonConvert.SerializeObject(request), command);

            result.GetAwaiter().GetResult();

            var returnvalue = result.GetAwaiter().GetResult();

            return returnvalue.Item1;
        }

        // Method to register a handler for a specific request
        public static void RegisterResponse(string request, Action<string, string, string> handler)
        {
            // Indexer assignment, so registering the same request name again replaces the earlier
            // handler instead of adding a second one. Handlers run only for requests sent by
            // SendGenericRequest with bAwaitResponse false.
            responseHandlers[request] = handler;
        }

        // Method to process the response and call the appropriate handler
        private static void ProcessResponse(string request, string data, string serverResponse)
        {
            // Lookup is by the exact request string. Exceptions from a handler are logged and
            // swallowed, so they do not fault the continuation that called it.
            if (responseHandlers.TryGetValue(request, out var handler))
            {
                try
                {
                    // invoke the registered callback, passing the info from the request
                    handler(request, data, serverResponse);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error invoking handler for {request}: {ex.Message}", null);
                }
            }
            else
            {
                Logger.Log($"No registered handler for request: {request}", null);
            }
        }

        public static Tuple<string, string> // First item is request status: success, failure, or queued.  Second item is returned data
            SendGenericRequest(string sysGuid, string request, string data, bool bAwaitResponse = true) 
        {
            // Wraps the guid, request and data in a CommandInfo and posts it as JSON to one fixed
            // command through SendCloudCommand.
            string command = "EvneZoRequest";
            CommandInfo commandInfo = new CommandInfo();
            commandInfo.Guid = sysGuid;
            commandInfo.Request = request;
            commandInfo.Data = data;

            string stringtosend = JsonConvert.SerializeObject(commandInfo);
            if (bAwaitResponse)
            {
                try
                {
                    // Wrap the send
                    var task = Task.Run(() => SendCloudCommand(stringtosend, command));
                    // Task.Run starts the send on a pool thread, which has no caller
                    // synchronization context for its awaits to resume on while this thread
                    // blocks.
                    var result = task.GetAwaiter().GetResult();

                    // Immediate response sent back
                    return Tuple.Create(result.Item2, result.Item1);
                }
                catch (Exception ex)
                {
                    Logger.Log("SendGenericRequest (await) error: " + ex.Message, null);
                    // Timeouts and network errors raised by the send end here as ("failure",
                    // exception message).
                    return Tuple.Create("failure", ex.Message);
                }
            }
            else
            {
                // Fire & forget, then handle continuation on the thread pool
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The returned task is not awaited; the continuation below handles its
                        // outcome on the pool.
                        var task = SendCloudCommand(stringtosend, command);
                        // Once the task completes/faults, do the continuation on the pool, not the main thread
                        task.ContinueWith(t =>
                        {
                            if (t.Exception is not null)
                            {
                                // Only the first inner exception's message is logged when the send
                                // faults.
                                if (t.Exception.InnerException is not null)
                                {
                                    Logger.Log("SendGenericRequest (no-await) error: " + t.Exception.InnerException.Message, null);
                                }
                            }
                            else
                            {
                                // Item2 is "success" or the error body. ProcessResponse receives
                                // Item1, which is the reply on a 2xx status and "" otherwise, so
                                // the handler also runs after a non-2xx response.
                                Logger.Log("SendGenericRequest (no-await) success: " + t.Result.Item2, null);

                                // call registered handler for the response, with the incoming and outgoing data, and the server's success and response string
                                ProcessResponse(request, data, t.Result.Item1);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Catches only exceptions thrown while starting the send, not failures
                        // that happen later inside it.
                        Logger.Log("SendGenericRequest (no-await) setup error: " + ex.Message, null);
                    }
                });

                // Return a placeholder that indicates the request was initiated but not completed
                // Caller should know not to expect data immediately.
                return Tuple.Create("queued", "");
            }
        }

   
        /// <summary>
        /// Returns (body, status) from the UploadFile command. If any exception is thrown, it logs
        /// the message and returns ("", "").
        /// </summary>
        public static (string, string) SendFileToCloud(string FullPathFilename)
        {
            string returnstring = "";
            string returnmessage = "";

            try
            {
                string command = "UploadFile";

                // Splits on backslashes and keeps the last piece, so "C:\\logs\\run.txt" gives
                // "run.txt". A path with only forward slashes is kept whole.
                string[] leftover = FullPathFilename.Split("\\");

                string Filename = leftover[leftover.Length - 1];

                FilesystemInfo sendby = new FilesystemInfo();
                // Only the file name goes into the request; this method reads no file contents.
                sendby.Filename = Filename;

                var result = SendCloudCommand(JsonConvert.SerializeObject(sendby), command);

                returnmessage = result.GetAwaiter().GetResult().Item2;

                returnstring = result.GetAwaiter().GetResult().Item1;
            }
            catch (Exception ex)
            {
                Logger.Log("SendFileToCloud: " + ex.Message, null);
            }

            return (returnstring, returnmessage);
        }

        /// <summary>
        /// Serializes the BetaComment and posts it to the AddBetaComment command. It returns (body,
        /// status), or ("", "") after logging an exception.
        /// </summary>
        public static (string, string) SendCommentCloud(BetaComment betacomment)
        {
            string returnstring = "";
            string returnmessage = "";

            try
            {
                string command = "AddBetaComment";

                var result = SendCloudCommand(JsonConvert.SerializeObject(betacomment), command);

                returnmessage = result.GetAwaiter().GetResult().Item2;

                returnstring = result.GetAwaiter().GetResult().Item1;
            }
            catch (Exception ex)
            {
                Logger.Log("AddBetaComment: " + ex.Message, null);
            }

            return (returnstring, returnmessage);
        }

        /// <summary>
        /// Sends a CompMetrics holding only the region and returns (body, status). Any exception is
        /// logged and gives ("", "").
        /// </summary>
        public static (string, string) GetCompData(string Region)
        {
            string returnstring = "";
            string returnmessage = "";

            try
            {
                string command = "GetCompMetrics";

                var result = SendCloudCommand(JsonConvert.SerializeObject(new CompMetrics { Region = Region }), command);

                returnmessage = result.GetAwaiter().GetResult().Item2;

                returnstring = result.GetAwaiter().GetResult().Item1;
            }
            catch (Exception ex)
            {
                Logger.Log("GetCompData: " + ex.Message, null);
            }

            return (returnstring, returnmessage);
        }

        /// <summary>
        /// Same as GetCompData, but the metrics string is also set on the request and it posts to
        /// the AddCompMetrics command.
        /// </summary>
        public static (string, string) SetCompData(string Region, string Metrics)
        {
            string returnstring = "";
            string returnmessage = "";

            try
            {
                string command = "AddCompMetrics";

                var result = SendCloudCommand(JsonConvert.SerializeObject(new CompMetrics { Region = Region, JSONString = Metrics }), command);

                returnmessage = result.GetAwaiter().GetResult().Item2;

                returnstring = result.GetAwaiter().GetResult().Item1;
            }
            catch (Exception ex)
            {
                Logger.Log("GetCompData: " + ex.Message, null);
            }

            return (returnstring, returnmessage);
        }

        /// <summary>
        /// Same request shape and return contract as GetCloudInfo, but always posts to the endpoint
        /// that lists metrics for one guid; the first item holds the server's list on success.
        /// </summary>
        public static async Task<(string returnstring, string returnmessage)> GetAppInfo(string sysGuid)
        {
            string url;

            string appinfolist = "";
            string returnmessage = "failure";

            url = apiUrlprefix + "/api/Metrics/GetAllMetricsGuid";//For desktop application based on guid

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders
                        .Accept
                        .Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var sendcontent = JsonConvert.SerializeObject(new GuidStruct { Guid = sysGuid });
                var httpcontent = new StringContent(sendcontent);
                httpcontent.Headers.ContentType = new MediaTypeHeaderValue("application/json");



                HttpResponseMessage response = await client.PostAsync(url, httpcontent);
                {
                    if (response.IsSuccessStatusCode)
                    {
                        appinfolist = await response.Content.ReadAsStringAsync();
                        returnmessage = "success";
                    }
                    else
                    {
                        returnmessage = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            return (appinfolist, returnmessage);

        }
    }
}
