/*
 * Static hub between the monitoring side and the UI client connected through a WebSocketServer. It
 * keeps the latest game-session list, the selected game and the active tab, and pushes JSON
 * commands to the client: the game list, metrics, match stats, real-time info, and replies for
 * accounts, prompts and AI conversations. Session data enters through UpdateUI, which copies the
 * game entries under _lock and pulses any waiter, then rebuilds the post-game report in a fixed
 * order: game list, current game, metrics, then stats. Two five-second timers drive periodic
 * pushes, one for real-time CPU info while the RealTime tab is shown and one that re-sends metrics
 * while the selected game is running. Every outbound message goes through
 * SendCommandToClientAsync, which wraps the command and data in a UIMessage and falls back to
 * whichever of the two sockets is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
	// Read in the data file for games
	// Provide a UI to change games and view monitors
	// Service will post performance data
	internal static class UIClient
    {
        /// <summary>
        /// Serializes list refreshes and metric sends. It also serves as a Monitor condition:
        /// UpdateUI pulses it after storing a new list, and GetLastUpdate waits on it for up to ten
        /// seconds when the list is still empty.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly object _lockupdateUI = new object();
        /// <summary>
        /// Friendly name of the selected game. An empty string means none is chosen yet, so
        /// UpdateCurrentGame picks the latest game. "All Games" selects the aggregate view, which
        /// GetGameID maps to "-1".
        /// </summary>
        private static string CurrentGame = "";
        /// <summary>
        /// Last metrics JSON sent to the client. Both metric builders share it, so a payload
        /// identical to the previous one is skipped unless bAlwaysSend is set, whichever builder
        /// produced the earlier payload.
        /// </summary>
        private static string lastGameMetrics = "";

        /// <summary>
        /// Stays null until SetWebSocketServer is called. Every send path checks it first and
        /// returns false rather than throwing.
        /// </summary>
        private static WebSocketServer Server = null;
        /// <summary>
        /// Total memory last passed to UpdateUI. The GetMemoryUsed calls take it to turn a
        /// session's memory figures into usage values.
        /// </summary>
        private static int MemoryInstalled = 0;
        
        /// <summary>
        /// Created on the first real-time timer tick, not in the static constructor, so the
        /// constructor does not pay its construction cost.
        /// </summary>
        private static CPUIDRTInfo rtInfo = null;

		private static System.Timers.Timer timer;
        /// <summary>
        /// Copy of the last game list sent to the client, including the trailing "All Games" entry.
        /// SendCurrentGame and SendLastPlayedGame look entries up by value here instead of
        /// rebuilding them.
        /// </summary>
        private static HashSet<Game> OldGamesList = new HashSet<Game>();  
        
        /// <summary>
        /// Comparison figures for games that are not in the supported list. UpdateCompData replaces
        /// the whole list, and GetCompMetric and GetCompDataString search it by substring of
        /// GameName.
        /// </summary>
        private static List<CompGameMetrics> compGameMetricsList = new List<CompGameMetrics>();
        /// <summary>
        /// Game sessions kept between updates. UpdateUI replaces the list with new copies. Readers
        /// walk it from the end and take the later entries as the more recent sessions.
        /// </summary>
        private static List<AppInfoExtended> lastappInfoExtendedList = new List<AppInfoExtended>();
        private static System.Timers.Timer gameMonitorTimer = null;
        
        private static string ActiveTab = "Post Game Report";
        private static string ActivePage = "System Performance";
        /// <summary>
        /// Re-entrancy guard for OnTimedEvent. System.Timers callbacks run on pool threads and can
        /// overlap when a tick outlasts the five-second interval.
        /// </summary>
        static bool bInRTInfoUpdateEvent = false;
        /// <summary>
        /// Re-entrancy guard for OnGameUpdateEvent. It is checked and reset inside the _lock block.
        /// </summary>
        static bool bInUpdateEvent = false;
        /// <summary>
        /// Cache of the supported-games file, loaded the first time a lookup needs it. GetGameID
        /// and IsOverwolfGame also reload it when it is empty, while IsGameSupported and
        /// GetGameWindowClass reload it only when it is null.
        /// </summary>
        static List<SupportedGame> supportedGames = null;
        /// <summary>
        /// Last running game that SendUpdatedGameList reported. It makes each newly running game
        /// surface only once, so later refreshes do not override the user's own selection.
        /// </summary>
        static string LastActiveGame = "";
        /// <summary>
        /// Runs once, on first use of UIClient. The real-time timer starts enabled at once, the
        /// stored sessions are loaded, and the game-monitor timer is built but left off until
        /// EnableGameMonitor turns it on.
        /// </summary>
        static UIClient()
        {
			Logger.Log("UIClient Constructor ");

            Logger.Log("UIClient Constructor Returned from Restarting UI ");

			//timer for updating the RT info page and Game Monitor Data
			timer = new System.Timers.Timer(5000);
			// AutoReset keeps the timer ticking every 5000 ms until something sets Enabled to
			// false. The first tick does exactly that, after creating rtInfo.
			timer.Elapsed += OnTimedEvent;
			timer.AutoReset = true;
			timer.Enabled = true;
            // Fills the session list from stored data, so a client that connects before the first
            // UpdateUI still has history to show.
            DataGrabber.ReadAppInfo(lastappInfoExtendedList);
			// The game-monitor timer has the same five-second period but no Enabled = true here.
			// SendGameStats switches it on only while the selected game is running.
			gameMonitorTimer = new System.Timers.Timer(5000);
			gameMonitorTimer.Elapsed += OnGameUpdateEvent;
			gameMonitorTimer.AutoReset = true;
		}
        /// <summary>
        /// Real-time tick. It sends the CPUIDRTInfo readings as "updateRTInfo" while the RealTime
        /// tab is active and a client is on the update socket, and otherwise switches itself off.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (bInRTInfoUpdateEvent) { return; }
                bInRTInfoUpdateEvent = true;
                // On the first tick only the info object is built and the timer is disabled.
                // Real-time data therefore starts after UpdateRTInfo(true), called from
                // UISetActiveTab("RealTime"), re-enables the timer. The finally block still clears
                // the guard after this early return.
                if (rtInfo == null) 
                {
					timer.Enabled = false;
					rtInfo = new CPUIDRTInfo();
                    return; 
                }

                // The timer stops itself when the user leaves the tab or the client drops, so no
                // CPU sampling runs with nobody watching. Selecting the RealTime tab again
                // restarts it.
                if (ActiveTab != "RealTime" || !IsClientConnected())
                {
					timer.Enabled = false;
					return;
                }

                var rtinfo = rtInfo.GetInfo();
                
                if(rtinfo != null && rtinfo.Count > 0)
                {
					string jsonSerialized = JsonConvert.SerializeObject(rtinfo);
					// The returned task is not awaited, so the tick does not block on the socket
					// write. A failed send shows up only in the log that SendCommandToClientAsync
					// writes.
					SendCommandToClientAsync("updateRTInfo", jsonSerialized);
				}
                else
                {
					Logger.Log("RTinfo.OnTimedEvent: Error: No RTInfo data");
				}
            }
            catch (Exception Ex)
            {
                Logger.Log($"RTinfo.OnTimedEvent: Error: " + Ex.Message);
            }
            finally
            {
                // Placed in finally so that every return path above, including the early ones,
                // releases the guard for the next tick.
                bInRTInfoUpdateEvent = false;
            }
			
		}

        /// <summary>
        /// Game-monitor tick. The parameters are optional so other code can call it directly. It
        /// resends metrics and stats for CurrentGame with bAlwaysSend false, so unchanged metrics
        /// are not pushed again.
        /// </summary>
        public static void OnGameUpdateEvent(Object? source = null, System.Timers.ElapsedEventArgs? e = null)
        {
            lock (_lock)
            {

                Logger.Log($"LOCK: OnGameUpdateEvent called, CurrentGame = {CurrentGame} ActiveTab = {ActiveTab}");

                try
                {
                    // A nested call on the same thread would re-enter the monitor, so this flag
                    // stops a second pass on that path. Calls from other threads already wait at
                    // the lock.
                    if (bInUpdateEvent) { return; }
                    bInUpdateEvent = true;

                    if(ActiveTab == "Post Game Report")
                    {
                        bool bSuccess = IsClientConnected();
                    }

                    // Supported games get their metrics from SpecificGameInfo match records, and
                    // all others from the stored session list. The same split appears in
                    // UpdateGameMetrics and UpdatePostGameReport.
                    if (IsGameSupported(CurrentGame))
                    {
                        SendUpdatedSupportedGame(false);
                    }
                    else {SendUpdatedGameMetrics(lastappInfoExtendedList, MemoryInstalled, bAlwaysSend: false);}

                    // SendGameStats also recomputes whether the monitor timer stays on. A tick
                    // after the game exits therefore turns the timer off.
                    SendGameStats(lastappInfoExtendedList, CurrentGame);
					SendMatchStats();
                }
                catch (Exception ex)
                {
                    Logger.Log("OnGameUpdateEvent: Error: " + ex.Message);
                    
                }
                finally
                {
                    bInUpdateEvent = false;
                }

                bInUpdateEvent = false;
                Logger.Log($"UNLOCK: OnGameUpdateEvent called, CurrentGame = {CurrentGame} ActiveTab = {ActiveTab}");
            }
        }

        /// <summary>
        /// Builds a sample UIEventData and forwards it through UIEvent to the service, exercising
        /// the same path a client UI event takes.
        /// </summary>
        private static void UIEventTester()
        {
            UIEventData data = new UIEventData();
            data.EventName = "Test Event";
            data.RecordType = "RTInfo";
            data.Data = "Test Data";

			string jsonSerialized = JsonConvert.SerializeObject(data);
			UIEvent("UIEvent", jsonSerialized);
        }
        /// <summary>
        /// Returns the Enabled state after the change, which is simply bEnable.
        /// </summary>
        static private bool EnableGameMonitor(bool bEnable)
        {
			if (bEnable)
			{
				Logger.Log("Enabling Game Monitor Timer");
				gameMonitorTimer.Enabled = true;
			}
			else
			{
				Logger.Log("Disabling Game Monitor Timer");
				gameMonitorTimer.Enabled = false;
			}
            return gameMonitorTimer.Enabled;
		}

        /// <summary>
        /// Main entry point for new session data. It keeps only game entries, stores them along
        /// with the memory total, wakes GetLastUpdate, and, if a client is connected, refreshes all
        /// game stats and the post-game report. It returns false both when no client is connected
        /// and when an exception is caught.
        /// </summary>
        public static bool UpdateUI(List<AppInfoExtended> appInfoExtendedList, int totalmemory, bool bAlwaysSend = false)
        {
            lock (_lock)
            {
                Logger.Log("LOCKUPDATEui: UpdateUI called");
                try
                {
                     // A new list is assigned instead of clearing the old one. When UISetActiveTab
                     // passes lastappInfoExtendedList back in, the argument still refers to the
                     // old list, so the loop below reads it safely.
                     lastappInfoExtendedList = new List<AppInfoExtended>();
                    foreach (AppInfoExtended appInfoExtended in appInfoExtendedList)
                    {
                        // Null and non-game entries are dropped here. Every later reader of
                        // lastappInfoExtendedList can therefore expect bIsGame entries, apart from
                        // whatever DataGrabber.ReadAppInfo loaded at startup.
                        if (appInfoExtended != null && appInfoExtended.bIsGame)
                        {
                            // Each kept entry is rebuilt through the AppInfoExtended constructor
                            // that takes an existing instance, rather than stored by reference.
                            AppInfoExtended newAppInfoExtended = new AppInfoExtended(appInfoExtended);

                            if(newAppInfoExtended != null && newAppInfoExtended.FriendlyName == CurrentGame)
                            {
                                Logger.Log("UpdateUI: Current Game Found: "
                                    + CurrentGame +
                                    " Key stats: FPSCurrent " + newAppInfoExtended.FPSCurrent.ToString()
                                    + " CPUCurrent = " + newAppInfoExtended.CPUCurrent.ToString());
                            }

                            lastappInfoExtendedList.Add(newAppInfoExtended);
                        }
                    }
                    MemoryInstalled = totalmemory;
                    // Wakes a GetLastUpdate that is blocked in Monitor.Wait because the list was
                    // empty. The call must be made while holding _lock, which this block does.
                    Monitor.PulseAll(_lock);


                    // Reports "nothing to do" only after the list and memory are stored. A later
                    // GetLastUpdate or tab change can still build a report from this data.
                    if (Server == null || !Server.IsClientConnected(true))
                    {
                        Logger.Log("UpdateUI -- Server not connected");
                        return false; //not an error just means nothing to do
                    }
                    // Refreshes SpecificGameInfo's stats for all games before the report is built
                    // from them.
                    UpdateAllGames();

                    if (lastappInfoExtendedList == null)
                    {
                        lastappInfoExtendedList = new List<AppInfoExtended>();
                    }
                    UpdatePostGameReport(lastappInfoExtendedList, MemoryInstalled, bAlwaysSend);

                    Logger.Log("UpdateUI --");
                    return true;
                }
                catch (Exception Ex)
                {
                    Logger.Log("UNLOCKUPDATEui: UpdateUI called");
                    Logger.Log("UIClient.UpdateUI:Error: " + Ex.Message);
                }
                // Reached only after an exception is caught. The successful paths return inside
                // the try.
                return false;
            }
        }

        /// <summary>
        /// Starts or stops the real-time timer. While enabled, OnTimedEvent may still switch it off
        /// when the tab or the connection rules it out.
        /// </summary>
        public static bool UpdateRTInfo(bool enableRTData)
        {

            if (enableRTData)
            {
				timer.Enabled = true;
            }
            else
            {
                timer.Enabled = false;
            }
                
            return timer.Enabled;
        }

        /// <summary>
        /// Records the tab. Entering RealTime restarts the real-time timer, and entering "Post Game
        /// Report" forces a full resend from the stored list. Any other tab only records the name
        /// and causes the next real-time tick to stop the timer.
        /// </summary>
        public static bool UISetActiveTab(string activetab)
        {
            ActiveTab = activetab;
            if (activetab == "RealTime")
            {
                UpdateRTInfo(true);
            }
            else if (activetab == "Post Game Report")
            {
                // bAlwaysSend true makes the metrics go out even when identical to
                // lastGameMetrics, because the newly shown tab needs them.
                UpdateUI(lastappInfoExtendedList, MemoryInstalled, bAlwaysSend: true);
            }
            return true;
        }

        public static bool UISetActivePage(string activepage)
        {
            ActivePage = activepage;
            
            return true;
        }

        /// <summary>
        /// Order matters here. The service is told to reset first, then local comparison and
        /// session data are emptied, then the selection moves to "All Games" (sending
        /// setCurrentGame if it changed), and finally metrics are rebuilt from the emptied data.
        /// </summary>
        public static bool UIResetData()
        {
            SendServiceRequest("resetData", "");
            compGameMetricsList = new List<CompGameMetrics>();
            lastappInfoExtendedList = new List<AppInfoExtended>();
            SetCurrentGame("All Games");
            UpdateGameMetrics();
            
            return true;
        }

        /// <summary>
        /// Unlike SendServiceRequest, the request name is passed through without lower-casing, and
        /// the result of ProcessRequest is ignored.
        /// </summary>
        public static bool SendGameData(string request, string gameData)
        {
            SollaRioMain.ProcessRequest(request, gameData);
            return true;
        }

        /// <summary>
        /// Success means the service answered exactly "success". Any other response, an exception,
        /// or a null message gives false, and the message is normalized to "" so callers can
        /// concatenate it safely.
        /// </summary>
        public static (bool, string) SendServiceRequestWithResponse(string request, string gameData)
        {
            string response = "";
            bool success = false;
            string message = "";
            try
            {
                (response, message) = SollaRioMain.ProcessRequest(request.ToLower(), gameData, true);
                // The comparison is exact and case-sensitive, so "Success" counts as a failure.
                if (response == "success")
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.SendServiceRequestWithResponse:Error: " + ex.Message);
                message = ex.Message;
            }

            if (message == null) {message = "";}
            return (success, message);
        }

        /// <summary>
        /// Lower-cases the request name and always returns true. The result of ProcessRequest is
        /// not examined.
        /// </summary>
        public static bool SendServiceRequest(string request, string gameData, bool bWaitForResponse = false)
        {
            SollaRioMain.ProcessRequest(request.ToLower(), gameData, bWaitForResponse);
            return true;
        }

        /// <summary>
        /// Forced refresh of metrics, stats and match stats for CurrentGame. It returns false when
        /// no client is on the update socket or a step throws, and true otherwise.
        /// </summary>
        public static bool UpdateGameMetrics()
        {
            lock (_lock)
            {
                bool bRetval = false;
                Logger.Log("LOCK: UIClient.UpdateGameMetrics called, CurrentGame = " + CurrentGame);
                
                
                try
                {
                    // The check sits inside the lock and the try, so the UNLOCK log line below is
                    // skipped on this early return.
                    if(Server == null || Server.IsClientConnected(true) == false) {return false;}
                    if (IsGameSupported(CurrentGame))
                    {
                        SendUpdatedSupportedGame(true);
                    }
                    else {SendUpdatedGameMetrics(lastappInfoExtendedList, MemoryInstalled, bAlwaysSend: true);}
                    SendGameStats(lastappInfoExtendedList, CurrentGame);
                    SendMatchStats();
                    bRetval = true;
                }
                catch (Exception Ex)
                {
                    Logger.Log("UIClient.UpdateUI:Error: " + Ex.Message);
                               
                }

                Logger.Log("UNLOCK: UIClient.UpdateGameMetrics called, CurrentGame = " + CurrentGame);
                return bRetval;
            }
        }

        /// <summary>
        /// Each shutdown step has its own empty catch, so a failure stopping one timer does not
        /// prevent disposing the other.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                UpdateRTInfo(false);
            }
            catch { }

            try
            {
                timer?.Stop();
                timer?.Dispose();
            }
            catch { }

            try
            {
                gameMonitorTimer?.Stop();
                gameMonitorTimer?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Sends stats for every match of CurrentGame. When UpdateClientStats reports false for
        /// that game, it retries with "All Games" and returns that result.
        /// </summary>
        public static bool SendMatchStats()
        {
            try
            {
                Logger.Log("UIClient.SendMatchStats called, CurrentGame = " + CurrentGame);
                string gamename = CurrentGame;
                if(!SpecificGameInfo.UpdateClientStats(lastappInfoExtendedList, gamename, bAllMatches: true))
                {
                    return SpecificGameInfo.UpdateClientStats(lastappInfoExtendedList, "All Games", bAllMatches: true);
                }
                        
                return true;
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.SendMatchStats:Error: " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resends the full post-game report to a connected client. If no sessions are stored yet,
        /// it first waits up to ten seconds for UpdateUI to supply some.
        /// </summary>
        public static bool GetLastUpdate()
        {
            lock (_lock)
            {
            bool bRetval = false;
                Logger.Log("LOCK: UIClient.GetLastUpdate called, CurrentGame = " + CurrentGame);
                
                try
                {
                    if (IsClientConnected() == false)
                    {
                        return false; //not an error just means nothing to do
                    }
                    //if no games are in the list yet, give the list a chance to fill
                    if(lastappInfoExtendedList == null || lastappInfoExtendedList.Count == 0)                
                    {
                        Logger.Log("UIClient.GetLastUpdate: No games found in the list, updating list");

                        // Monitor.Wait releases _lock while waiting, so UpdateUI can enter, store
                        // the list and PulseAll. After a pulse or the ten-second timeout the
                        // method continues either way, possibly with an empty list.
                        Monitor.Wait(_lock, 10000);
                    }

                    if (lastappInfoExtendedList == null)
                    {
                        lastappInfoExtendedList = new List<AppInfoExtended>();
                    }
                    // Forced send, since the caller is explicitly asking for the latest report.
                    UpdatePostGameReport(lastappInfoExtendedList, MemoryInstalled, bAlwaysSend: true);

                    bRetval  = true;
                }
                catch (Exception Ex)
                {
                    Logger.Log("UIClient.GetLastUpdate:Error: " + Ex.Message);
                    bRetval = false;
                }

                Logger.Log("UNLOCK: UIClient.GetLastUpdate called, CurrentGame = " + CurrentGame);
                return bRetval;
            }
        }

        /// <summary>
        /// Copies performance figures for gamename from the newest matching session into
        /// matchStats. It prefers a session with a positive average FPS, and returns false when no
        /// client is connected, the list is empty, or no session matches.
        /// </summary>
        public static bool UpdateSysMetrics(string gamename, IMatchStats matchStats)
        {
            try
            {
                if (!IsClientConnected())
                {
                    Logger.Log("UpdateSysMetrics -- Server not connected");
                    return false;
                }

                if (lastappInfoExtendedList == null)
                {
                    Logger.Log("UpdateSysMetrics -- No games found in the list, updating list");
                    return false;
                }

                if(lastappInfoExtendedList.Count == 0)
                {
					Logger.Log("UpdateSysMetrics -- No games found in the list, updating list");
                    return false;
				}

                AppInfoExtended? gameRecord = null;
				// Walks backwards so the most recent matching session wins. For example, with two
				// sessions of the same game, the one stored later is used if its FPS is above
				// zero.
				for (int i = lastappInfoExtendedList.Count - 1; i >= 0; i--)
				{
					if (lastappInfoExtendedList[i].FriendlyName == gamename && lastappInfoExtendedList[i].GetFPS() > 0)
					{
                        gameRecord = lastappInfoExtendedList[i];
						break;
					}
				}

				// Second pass for a game whose only sessions have zero FPS. It takes the newest
				// record for that name regardless of FPS.
				if (gameRecord == null)
				{
					Logger.Log("UpdateSysMetrics -- No matching game found in the list for " + gamename + " With FPS > 0");
					
					//may not have been active game, get last one
					for (int i = lastappInfoExtendedList.Count - 1; i >= 0; i--)
					{
						if (lastappInfoExtendedList[i].FriendlyName == gamename)
						{
							gameRecord = lastappInfoExtendedList[i];
							break;
						}
					}

					if (gameRecord == null)
					{
						Logger.Log("UpdateSysMetrics -- No matching game found in the list for " + gamename);
						return false;
					}
				}

				Logger.Log("UpdateSysMetrics: Game " + gamename + " Key stats: FPSCurrent " + gameRecord.FPSCurrent.ToString()
					+ " CPUCurrent = " + gameRecord.CPUCurrent.ToString());

                matchStats.CurrentCPU = (float)(gameRecord.CPUCurrent);
                matchStats.AverageCPU = gameRecord.GetAvgCPU();

                matchStats.CurrentFPS = gameRecord.FPSCurrent;
                matchStats.AverageFPS = gameRecord.GetFPS();

                matchStats.CurrentLatency = gameRecord.LatencyCurrent;
                matchStats.AverageLatency = gameRecord.GetLatency();

                matchStats.CurrentGPU = (float)(gameRecord.GPUCurrent);
                matchStats.AverageGPU = gameRecord.GetAvgGPU();

                // Both the current and average memory fields come from the session's overall
                // memory figure, computed against MemoryInstalled.
                matchStats.CurrenMemoryUsed = gameRecord.GetMemoryUsed(MemoryInstalled); //Used for Upload Sys Metrics
				matchStats.AverageMemoryUsed = gameRecord.GetMemoryUsed(MemoryInstalled); //Used for Upload Sys Metrics

                matchStats.CurrentSignalStrength = gameRecord.SignalCurrent;
                matchStats.AverageSignalStrength = gameRecord.GetSignal();

                // The GPU lookup by process name runs only when no usable name is set yet, so a
                // name already on matchStats is kept.
                if (String.IsNullOrEmpty(matchStats.GPUName) || matchStats.GPUName == "unknown")
                {
                    matchStats.GPUName = GPUFinder.GetActiveGPUForProcessByName (gameRecord.Name);
				}

                // True only when the time-on-battery figure is strictly above 50. A value of
                // exactly 50 gives false, and 50.1 gives true.
                matchStats.OnBatteryPower = gameRecord.GetTimeOnBattery() > 50f; //on battery if more than 50% of time

                return true; //signal UI is up to date after its been read by the caller
            }
            catch(Exception ex)
            {
				Logger.Log("UIClient.UpdateSysMetrics:Error: " + ex.Message);
				return false;
			}
		}
        /// <summary>
        /// Builds the post-game report in order. It sends the game list, which may switch
        /// CurrentGame to a newly running game, picks a latest game if none is selected, then sends
        /// metrics, game stats and match stats for whatever CurrentGame has become.
        /// </summary>
        public static bool UpdatePostGameReport(List<AppInfoExtended> appinfoextendedlist, int memoryinstalled, bool bAlwaysSend )
        {
            try
            {
                Logger.Log("UpdatePostGameReport: Game " + CurrentGame);
                if (!IsClientConnected())
                {
                    return false; //not an error just means nothing to do
                }  
                try
                {
                    string NewActiveGame = "";
                    // The out value is non-empty only when a running game differs from
                    // LastActiveGame. That is the only case where this call changes the selection.
                    SendUpdatedGameList(appinfoextendedlist, out NewActiveGame, bAlwaysSend);
                    if(!String.IsNullOrEmpty(NewActiveGame))
                    {
                        Logger.Log("UpdatePostGameReport: New Active Game = " + NewActiveGame);
                        SetCurrentGame(NewActiveGame);
                    }
                    
                }
                catch (Exception e)
                {
                    Logger.Log("UIClient.UpdatePostGameReport: SendUpdatedGameList Error: " + e.Message);
                }
                try
                {
					// Acts only when CurrentGame is still empty. It has its own try so a failure
					// here does not stop the metrics below.
					UpdateCurrentGame(appinfoextendedlist, bAlwaysSend);
				}
                catch (Exception e)
                {
					Logger.Log("UIClient.UpdatePostGameReport: UpdateCurrentGame Error: " + e.Message);
				}

                try
                {
                    // Chooses the metric builder for the game selected after the two steps above.
                    // Neither call passes bAlwaysSend, so both send only metrics that changed.
                    if(IsGameSupported(CurrentGame))
                    {
                        SendUpdatedSupportedGame();
                    }
                    else
                    {
                        SendUpdatedGameMetrics(appinfoextendedlist,
                            MemoryInstalled);
                        
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("UIClient.UpdatePostGameReport: SendUpdatedGameMetrics Error: " + e.Message);
                }

				Logger.Log("UpdatePostGameReport: Sending Game Stats for " + CurrentGame);
                // These two calls are outside the inner tries. An exception from them reaches the
                // outer catch and makes the method return false.
                SendGameStats(appinfoextendedlist, CurrentGame);
                SendMatchStats();
                return true; //signal UI is up to date after its been read by the caller
                
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.GetLastUpdate:Error: " + Ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Refreshes per-game stats and sends client stats for the selected game. It switches the
        /// game monitor on or off depending on whether that game is running, and falls back to "All
        /// Games" stats.
        /// </summary>
        public static bool SendGameStats(List<AppInfoExtended> appInfoExtendedList, string game) //game is the current game selection
        {
            Logger.Log("SendGameStats: " + game);

			//Update all specific game details in SpecificGameInfo class
            if(game == "All Games") 
            {
				// The aggregate view needs every game's stats refreshed, not just one.
				UpdateGameStats();
			}

			//live monitor only during match
			EnableGameMonitor(appInfoExtendedList.Any(
                    app =>
                        app.FriendlyName == game && app.IsRunning && app.bIsGame));
            
            // The || short-circuits, so the "All Games" stats are sent only when the selected
            // game's update returns false.
            return
                SpecificGameInfo.UpdateClientStats(appInfoExtendedList,
                    game, bAllMatches: false) ||
                SpecificGameInfo.UpdateClientStats(appInfoExtendedList,
                    "All Games", bAllMatches: false);
		}

        /// <summary>
        /// Refreshes stats for every game through SpecificGameInfo with a null argument. It returns
        /// false only when that call throws.
        /// </summary>
        public static bool UpdateGameStats()
        {
            bool bRetval = false;
            try
            {
                SpecificGameInfo.UpdateAllClientStats(null, bAllMatches: false);
                bRetval = true;


			}
            catch (Exception Ex)
            {
                Logger.Log("UIClient.UpdateGameStats:Error: " + Ex.Message);
                bRetval = false;
            }
            return bRetval;
        }

        /// <summary>
        /// Logs and delegates to SpecificGameInfo.UpdateAllGameStats. It always returns true, and
        /// any exception propagates to the caller.
        /// </summary>
        public static bool UpdateAllGames()
        {
            Logger.Log("UpdateAllGames called, CurrentGame = " + CurrentGame);
            SpecificGameInfo.UpdateAllGameStats();
            return true;
        }

        /// <summary>
        /// Summarizes sessions of CurrentGame from the last 60 days and sends them as
        /// "updateMatchStats". Because &amp;&amp; binds tighter than ||, a record counts when its
        /// Name equals CurrentGame, or when CurrentGame is "All Games" and the record is a game.
        /// </summary>
        public static bool SendMatchStats(List<AppInfoExtended> appInfoExtendedList) //send sessions in last 60 days, average playtime in 60 days
        {
            GameSummaryStats GeneralGameData = new GameSummaryStats();
            GeneralGameData.name = CurrentGame;
            GeneralGameData.timeplayed = "0";
            GeneralGameData.timeplayed60 = 0;
            GeneralGameData.totalsessions = 0;
            GeneralGameData.comptimeplayed = 0;
            for (int i = appInfoExtendedList.Count - 1; i >= 0; i--)
            {
                if (appInfoExtendedList[i].Name == CurrentGame || CurrentGame == "All Games" && appInfoExtendedList[i].bIsGame)
                {
                    // Records that ended more than 60 days before now are skipped, so
                    // totalsessions and timeplayed60 cover only the recent window.
                    if (appInfoExtendedList[i].Endtime < DateTime.Now.AddDays(-60))
                    {
                        continue; // skip records that are older than 60 days
                    }

                    //calculate current Metric
                    GeneralGameData.totalsessions++;

                    if (appInfoExtendedList[i].Endtime > DateTime.Now.AddDays(-60))
                    {
                        GeneralGameData.timeplayed60 += appInfoExtendedList[i].Duration;
                    }
                }
            }

            // TimePlayed is null for unsupported games with no comparison list, which gives 0
            // here.
            GeneralGameData.comptimeplayed = Convert.ToInt32(GetCompMetric(CurrentGame, "TimePlayed") ?? 0);
            
            // timeplayed is always sent as "0" from here. Only totalsessions, timeplayed60 and
            // comptimeplayed vary.
            string jsonSerialized = JsonConvert.SerializeObject(GeneralGameData);
            // The send task is discarded rather than awaited, so the method returns true before
            // the message is written.
            _ = SendCommandToClientAsync("updateMatchStats", jsonSerialized);

            return true;
        }


        /// <summary>
        /// Picks the latest game only when no game is selected yet. It returns true only when that
        /// actually changed the selection. bAlwaysSend does not affect the result.
        /// </summary>
        public static bool UpdateCurrentGame(List<AppInfoExtended> appInfoExtendedList, bool bAlwaysSend)
        {
            if (CurrentGame == "" && SetCurrentGame(GetLatestGame(appInfoExtendedList))) {return  true;}
            return false;
        }

		/// <summary>
		/// Returns the friendly name of the last game entry in the list. It returns "All Games"
		/// when the list is empty or contains no game entries.
		/// </summary>
		public static string GetLatestGame(List<AppInfoExtended> appInfoExtendedList)
		{
			for (int i = appInfoExtendedList.Count - 1; i >= 0; i--)
			{
				if (appInfoExtendedList[i].bIsGame)
				{
					return appInfoExtendedList[i].FriendlyName;
				}
			}
			Logger.Log($"UIClient.GetLatestGame: No games found in the list, returning 'All Games', Number of items in list = {appInfoExtendedList.Count}");
			return "All Games";
		}

		/// <summary>
		/// Maps a process name and optional friendly name to a supported game's id. It returns "-1"
		/// for "All Games", for unmatched names, and for entries whose supported field is not
		/// exactly "Yes".
		/// </summary>
		public static string GetGameID(string gameName, string? friendlyName = null)
        {
            string gameid = "-1"; //not supported

            if (gameName == "All Games") { return gameid; }
            // Replaced by a placeholder so the Contains calls below never get a null receiver.
            // Without a friendly name, the placeholder is also used as the friendly name.
            if(gameName == null) { gameName = "-----"; } //to prevent null reference exception
            if (friendlyName == null) {friendlyName = gameName;} 

            if (supportedGames == null || supportedGames.Count == 0)
            {

                SupportedGame sp = new SupportedGame();
                supportedGames = sp.ReadSupportedGames();
            }
            
            // A match is a substring test: the process name contains an entry's value, or the
            // friendly name contains its label. The Exists gate compares case-sensitively, while
            // the Find that picks the entry ignores case, so the chosen entry may be an earlier
            // one that matches only without case.
            if (supportedGames.Exists(x => (gameName.Contains(x.value) || friendlyName.Contains(x.label) )))
            {
                SupportedGame? game = supportedGames.Find(x => (gameName.Contains(x.value, StringComparison.OrdinalIgnoreCase) || friendlyName.Contains(x.label, StringComparison.OrdinalIgnoreCase)));
                if (game?.gameid != null)
                {
                    if (game.supported == "Yes")
                    {
                        return game.gameid;
                    }
                }
            }

            return gameid;
        }

        /// <summary>
        /// Looks up the first supported-games entry whose value occurs in gameName, ignoring case,
        /// and returns that entry's own flag when it has a game id. Labels are not checked here.
        /// </summary>
        public static bool IsOverwolfGame(string gameName)
        {
            bool bRetval = false;
            
            if (supportedGames == null || supportedGames.Count == 0)
            {

                SupportedGame sp = new SupportedGame();
                supportedGames = sp.ReadSupportedGames();
            }

			if (supportedGames.Exists(x => (gameName.Contains(x.value, StringComparison.OrdinalIgnoreCase))))
			{
                SupportedGame? game = supportedGames.Find(x => (gameName.Contains(x.value, StringComparison.OrdinalIgnoreCase) ));
                if (game != null && game.gameid != null)
                {
                    return game.overwolfgame;
                }
			}
			return bRetval;
		}

        /// <summary>
        /// True when gameName contains a supported entry's value or label, ignoring case, and that
        /// entry's supported field is exactly "Yes". Any exception, including one from a null
        /// gameName, is logged and gives false.
        /// </summary>
        public static bool IsGameSupported(string gameName)
        {
            bool bRetval = false;
            try
			{
				if (supportedGames == null)
				{

					SupportedGame sp = new SupportedGame();
					supportedGames = sp.ReadSupportedGames();
				}

				// Only the first matching entry decides. If that entry is not marked "Yes", a
				// later matching entry marked "Yes" is not considered.
				if (supportedGames.Exists(x => (gameName.Contains(x.value, StringComparison.OrdinalIgnoreCase) || gameName.Contains(x.label, StringComparison.OrdinalIgnoreCase))))
				{
					SupportedGame? game = supportedGames.Find(x => (gameName.Contains(x.value, StringComparison.OrdinalIgnoreCase) || gameName.Contains(x.label, StringComparison.OrdinalIgnoreCase)));
					if (game != null)
					{
						if (game.supported == "Yes")
						{
							bRetval = true;
						}
					}

				}
			}catch(Exception e)
            {
                Logger.Log("UIClient.IsGameSupported:Error: " + e.Message);
                bRetval= false;
            }

           
            return bRetval;
        }

        /// <summary>
        /// Returns the configured native window class name for a supported game, or null when the game is not configured.
        /// </summary>
        public static string? GetGameWindowClass(string gamename)
        {
            if (supportedGames == null)
            {
                SupportedGame sp = new SupportedGame();
                supportedGames = sp.ReadSupportedGames();
            }

            // Unlike the other lookups, this one requires the whole label to equal gamename,
            // ignoring case. A process name or a partial name finds nothing and yields null.
            SupportedGame? game = supportedGames.Find(x =>
                gamename.Equals(x.label, StringComparison.OrdinalIgnoreCase));

            if (game != null)
            {
                return game.windowclass;
            }

            return null;
        }

        /// <summary>
        /// Builds the client's game list from game sessions of the last 90 days, merged by name and
        /// sorted, with an "All Games" entry appended last. It stores the list in OldGamesList and
        /// sends the supported-games list before the game list. The out value names a newly running
        /// game.
        /// </summary>
        public static bool SendUpdatedGameList(List<AppInfoExtended> appInfoExtendedList, out string NewActiveGame, bool bAlwaysSend)
        {
            Games GamesList = new Games();
            GamesList.type = "Games";
            GamesList.games = new List<Game>();
            NewActiveGame = "";
            foreach (AppInfoExtended appInfoExtended in appInfoExtendedList)
            {
                if (appInfoExtended.Endtime < DateTime.Now.AddDays(-90))
                {
                    continue; // skip records that are older than 90 days
                }

                //make sure we only send updated games to the UI if they are actual games
                if (!appInfoExtended.bIsGame)
                {
                    continue; // skip non-game processes
                }
                if (appInfoExtended.Name.Contains("Marvel"))
                {
                    Logger.Log("Marvel game found");
                }
                // When several running sessions are in the list, the one visited last wins.
                if (appInfoExtended.IsRunning && appInfoExtended.FriendlyName != null)
                {
                    NewActiveGame = appInfoExtended.FriendlyName;
                }

                // Writes the cleaned friendly name back into the caller's entry, so later lookups
                // by FriendlyName see the cleaned text.
                appInfoExtended.FriendlyName = ProcessUtils.RemoveHiddenCharacters(appInfoExtended.FriendlyName) ?? ""; //remove hidden characters if any

                // Because a game's value is set to its label, both sides of this test compare
                // against the label. Two sessions of one game, with the same friendly name, yield
                // a single entry.
                if (!GamesList.games.Exists(x => (x.value == appInfoExtended.Name || x.label == appInfoExtended.FriendlyName)))
                {
                    string gameid = GetGameID(appInfoExtended.Name, appInfoExtended.FriendlyName);
                    Game game = new Game();
                    game.gameID = gameid;

                    game.cardImagePath = GetGameCardImagePath(gameid);
                    game.bannerImagePath = GetGameBannerImagePath(gameid);
                    
                    // An empty friendly name falls back to ProcessUtils.GetFriendlyName. If that
                    // returns null, the raw process name is used as the label.
                    if (appInfoExtended.FriendlyName == null || appInfoExtended.FriendlyName == "")
                    {//we failed writing/reading the friendly name, try for a manual override.
                        game.label = ProcessUtils.GetFriendlyName(appInfoExtended.Name) ?? appInfoExtended.Name;
                    }
                    else
                    {
                        game.label = appInfoExtended.FriendlyName;
                    }
                    game.value = game.label;
                    GamesList.games.Add(game);
                }
            }
            // With no qualifying game nothing is sent, OldGamesList keeps its previous contents,
            // and the out value stays empty.
            if (GamesList.games.Count == 0)
            {
                return false;
            }
            //surfaces a new active game or returns null to make sure we use the last game metrics
            //this is important to when a game is closed and the user goes back to the UI
            if(!String.IsNullOrEmpty(NewActiveGame) && NewActiveGame != LastActiveGame )
            {   
                // For example, if game X is running on two consecutive refreshes, the first
                // returns "X" and records it, and the second returns "" so the report does not
                // override a selection the user made in between.
                LastActiveGame = NewActiveGame;
            } 
            else 
            {
                NewActiveGame = "";
            }
            
            // The sort runs before the "All Games" entry is added, which keeps that entry at the
            // end of the list regardless of its text.
            GamesList.games.Sort((g1, g2) => String.Compare(g1.value, g2.value)); //Sort the list

            Game game1 = new Game();
            game1.gameID = "-1"; //this means we are overriding the selected game ID Set in the clientmain as a default to a first game on list or all game option
            game1.label = "General Game Questions";
            game1.value = "All Games";
            game1.cardImagePath = GetGameCardImagePath(game1.gameID);
            game1.bannerImagePath = GetGameBannerImagePath(game1.gameID);
            GamesList.games.Add(game1);

            // Rebuilt on every successful send. The entries are the same Game objects that were
            // serialized, and SendCurrentGame later updates their image paths in place.
            OldGamesList.Clear();
            string gameNames = "";
            foreach (Game game in GamesList.games)
            {
                gameNames += game.value + "; ";
                OldGamesList.Add(game); // Add to the old games list
            }

            string jsonSerialized = JsonConvert.SerializeObject(GamesList);
			Logger.Log("Sending updated games list with " + GamesList.games.Count.ToString() + " Games: " + gameNames);
            SendSupportedGames();
            SendCommandToClientAsync("updateGameList", jsonSerialized);
            return true;
        }

        /// <summary>
        /// Reads the supported-games file again on each call and sends its contents as
        /// "SupportedGames".
        /// </summary>
        public static bool SendSupportedGames()
        {
            SupportedGame supportedGame = new SupportedGame();
            string jsonSerialized = JsonConvert.SerializeObject(supportedGame.ReadSupportedGames());
			SendCommandToClientAsync("SupportedGames", jsonSerialized);
			return true;
		}
        public static bool SendVersionInfo()
        {
			VersionInfo versionInfo = new VersionInfo();

            string jsonSerialized = JsonConvert.SerializeObject(versionInfo);
            SendCommandToClientAsync("VersionInfo", jsonSerialized);
            return true;
        }

        public static bool SendWindowSizeInfo()
		{
            var size = ProcessUtils.GetWindowSize();

            string jsonSerialized = JsonConvert.SerializeObject(size);
			SendCommandToClientAsync("WindowSize", jsonSerialized);
			return true;
		}

        /// <summary>
        /// The flag is sent as bool.ToString(), that is "True" or "False", instead of a JSON
        /// object.
        /// </summary>
        public static bool SendUpgradeStatus()
        {
			bool bstatus = Upgrade.IsUpgradeAvailable();
			SendCommandToClientAsync("UpgradeAvailable", bstatus.ToString());
			return true;
		}

        /// <summary>
        /// Sends whatever path Upgrade.UpgradeBuild returns, including null, as the "UpgradeBuild"
        /// data.
        /// </summary>
        public static bool UpgradeBuild()
        {
            string? file = Upgrade.UpgradeBuild();
			SendCommandToClientAsync("UpgradeBuild", file);
			
			return true;
		}

        public static bool UpgradeDownloadComplete()
        {
			SendCommandToClientAsync("UpgradeDownloadComplete", "");

			return true;
		}
        
        public static bool SendMatchEndNotification(string gameName, string gameId)
        {
           return true;
        }
        /// <summary>
        /// Writes one fixed supported-game entry with a single "match_info" feature through
        /// WriteSupportedGame.
        /// </summary>
        public static void CreateSupportedGamesJson()
        {
            //formated to how overwolf supports games
            SupportedGame supportedGame = new SupportedGame();
            supportedGame.value = "RocketLeague";
            supportedGame.label = "Rocket League";
            supportedGame.gameid = "10798";
            supportedGame.features = new List<string>();
            supportedGame.features.Add("match_info");
            
            supportedGame.WriteSupportedGame();
            
        }
        /// <summary>
        /// Fills the title fields of a metric. bActive chooses the "Current" or the "Last" wording,
        /// and the average and comparison titles are the same either way. It returns false for a
        /// null metric.
        /// </summary>
        public static bool SetMetricTitles(Metric? metric, bool bActive)
        {
            try
            {
                if (metric == null)
                {
                    return false;
                }
                if (bActive)
                {
                    metric.valuetitle = "Current";
                    metric.valueshorttitle = "<b>Current</b>";
                    metric.lastSessionTitle = "Current Session Avg";
                    metric.lastSessionShortTitle = "Current <br>(Session Avg)";


                }
                else
                {
                    metric.valuetitle = "Last";
                    metric.valueshorttitle = "<b>Last</b>"; ;
                    metric.lastSessionTitle = "Last Session Avg";
                    metric.lastSessionShortTitle = "Last <br>Session Avg";
                }
                // The avg60Day fields carry 90-day titles, which matches the 90-day windows both
                // metric builders apply.
                metric.avg60DayTitle = "Average (90 Days)";
                metric.avg60DayShortTitle = "Average<br><span class=\"sub-th\">(90 Days)</span>";
                metric.compAvgTitle = "Comp Avg (90 Days)";
                metric.compAvgShortTitle = "Comp Avg<br><span class=\"sub-th\">(90 Days)</span>";
                return true;
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.SetMetricTitles:Error: " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Safely converts a value to an integer, handling nulls, strings, integers, decimals, and floating point values.
        /// </summary>
        /// <param name="o">The value to convert.</param>
        /// <returns>The integer representation of the value.</returns>
        private static int AsInt(object? o)
        {
            // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. NaN and
            // infinities become 0.
            switch (o)
            {
                case null: return 0;
                case int i: return i;
                // checked makes a long outside the int range throw OverflowException instead of
                // wrapping. Callers inside the metric builder's try are stopped by that throw.
                case long l: return checked((int)l);
                case double d: return double.IsFinite(d) ? (int)Math.Round(d) : 0;
                case float f: if(float.IsFinite(f))
                    {return  (int)Math.Round(f);}
                    
                    return 0;
                case decimal m: return (int)Math.Round(m);
                // Strings are tried as integers first and then as doubles, both in the current
                // culture. "12.6" fails the integer parse and rounds to 13, and text that parses
                // as neither returns 0.
                case string s when int.TryParse(s, out int si): return si;
                case string sd when double.TryParse(sd, out double dp): return double.IsFinite(dp) ? (int)Math.Round(dp) : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Safely converts a value to a double, handling nulls, strings, integers, decimals, and floating point.
        /// </summary>
        /// <param name="o">The value to convert.</param>
        /// <returns>The double representation of the value.</returns>
        private static double AsDouble(object? o)
        {
            // Doubles, including NaN, are returned unchanged. SafeAvg is what turns a non-finite
            // result into 0 later on.
            switch (o)
            {
                case null: return 0.0;
                case double d: return d;
                case float f: return f;
                case int i: return i;
                case long l: return l;
                case decimal m: return (double)m;
                case string s when double.TryParse(s, out double ds): return ds;
                default: return 0.0;
            }
        }

        /// <summary>
        /// Safely calculates an average, returning 0 when there are no valid sessions or the result
        /// isn't finite. Ensures a JSON-safe result for the dashboard UI.
        /// </summary>
        private static double SafeAvg(double sum, int count, int decimals = 1)
        {
            // For example, a sum of 101 over a count of 3 gives 33.666..., which is returned as
            // 33.7. A count of 0 returns 0 instead of dividing.
            if (count <= 0) { return 0.0; }
            double avg = sum / count;
            if (!double.IsFinite(avg)) { return 0.0; }
            return Math.Round(avg, decimals);
        }

        /// <summary>
        /// Formats the values of a percentage metric with one decimal place for the dashboard UI.
        /// </summary>
        private static void NormalizePercentageMetricForUi(Metric metric)
        {
            // Turns each value into a one-decimal string in the current culture, so 42 is sent as
            // "42.0". A null field becomes "0.0" through AsDouble.
            metric.value = AsDouble(metric.value).ToString("F1");
            metric.lastSession = AsDouble(metric.lastSession).ToString("F1");
            metric.avg60Day = AsDouble(metric.avg60Day).ToString("F1");
            metric.compAvg = AsDouble(metric.compAvg).ToString("F1");
        }

        /// <summary>
        /// Builds the six metrics for a supported game from SpecificGameInfo match records and
        /// sends them as "updateMetrics". The first match gives the session figures, the remaining
        /// matches add to the averages, and the comparison figures come from GetCompMetric.
        /// </summary>
        public static bool SendUpdatedSupportedGame( bool bAlwaysSend = false)
        {

            try
            {
                if(CurrentGame == "Fortnite") 
                {
                    Logger.Log($"SendUpdatedSupportedGame: {CurrentGame}"); 
                }

                string? recordType = null;
                // bPlaying only chooses between the "Current" and "Last" titles. Whether live
                // values are used depends on each match's bMatchActive below.
                bool bPlaying = SpecificGameInfo.IsMatchActive(CurrentGame, out recordType);

				Metrics Metrics = new Metrics();
                Metrics.type="Metrics";
                Metrics.metrics = new List<Metric>();

                
                Metric FPSmetric         = new Metric { name = CurrentGame, metric = "FPS"};
                Metric Latencymetric     = new Metric { name = CurrentGame, metric = "Latency" };
                Metric CPUmetric         = new Metric { name = CurrentGame, metric = "CPU Usage" };
                Metric GPUmetric         = new Metric { name = CurrentGame, metric = "GPU Usage" };
                Metric Memorymetric      = new Metric { name = CurrentGame, metric = "Memory Usage" };
                Metric Signalmetric      = new Metric { name = CurrentGame, metric = "Signal Strength" };
               
                
                bool bFirstMatch = true; // Flag to indicate if this is the first iteration
                                
                // The first match returned becomes the last session. All matches, that one
                // included, add to the averages and to the graph points.
                foreach (IMatchStats matchStats in SpecificGameInfo.GetRecentMatchesForGame(CurrentGame, 90, true))
                {
                    try
                    {
                        if (bFirstMatch)
                        {
                            bFirstMatch = false; // Reset the flag after the first iteration

                            // FPS and latency are rounded to whole numbers, and the
                            // percentage-style metrics to one decimal.
                            FPSmetric.lastSession = FPSmetric.value = Math.Round(matchStats.AverageFPS, 0);
                            CPUmetric.lastSession = CPUmetric.value = Math.Round(matchStats.AverageCPU, 1);
                            Latencymetric.lastSession = Latencymetric.value = Math.Round(matchStats.AverageLatency, 0);
                            GPUmetric.lastSession = GPUmetric.value = Math.Round(matchStats.AverageGPU, 1);
                            Memorymetric.lastSession = Memorymetric.value = Math.Round(matchStats.AverageMemoryUsed, 1);
                            Signalmetric.lastSession = Signalmetric.value = Math.Round(matchStats.AverageSignalStrength, 1);

                            if (matchStats.bMatchActive)
                            {
                                // When the match is still active, nonzero live readings replace
                                // the session averages in value. A zero reading leaves the average
                                // in place, so a momentary gap does not show as 0.
                                if(matchStats.CurrentFPS != 0)
                                    FPSmetric.value = matchStats.CurrentFPS;
                                if(Math.Round(matchStats.CurrentCPU, 1) != 0)
                                    CPUmetric.value = Math.Round(matchStats.CurrentCPU, 1);
                                if (matchStats.CurrentLatency != 0)
                                    Latencymetric.value = matchStats.CurrentLatency;
                                if(Math.Round(matchStats.CurrentGPU, 1) != 0)
                                    GPUmetric.value = Math.Round(matchStats.CurrentGPU, 1);
                                if (Math.Round(matchStats.CurrenMemoryUsed, 1) != 0)
                                    Memorymetric.value = Math.Round(matchStats.CurrenMemoryUsed, 1);
                                if (matchStats.CurrentSignalStrength != 0)
                                    Signalmetric.value = matchStats.CurrentSignalStrength;
                            }
                        }

                        // Accumulate raw sums; averages are divided out below after safe conversion.
                        FPSmetric.avg60Day = AsInt(FPSmetric.avg60Day) + matchStats.AverageFPS;
                        // FPS, latency and signal sums pass through AsInt on every step, which
                        // rounds the running total. With averages 59.6 and 60.4, the first step
                        // gives 0 + 59.6, the second gives 60 + 60.4 = 120.4, and the later
                        // AsInt(120.4) / 2 yields 60 by integer division.
                        Latencymetric.avg60Day = AsInt(Latencymetric.avg60Day) + matchStats.AverageLatency;
                        Signalmetric.avg60Day = AsInt(Signalmetric.avg60Day) + matchStats.AverageSignalStrength;

                        // skip zero samples so partial logs don't drag the average down
                        if (double.IsFinite(matchStats.AverageCPU) && matchStats.AverageCPU > 0)
                        {
                            // CPU, GPU and memory keep unrounded double sums and add only finite
                            // positive samples.
                            CPUmetric.avg60Day = AsDouble(CPUmetric.avg60Day) + matchStats.AverageCPU;
                        }
                        if (double.IsFinite(matchStats.AverageGPU) && matchStats.AverageGPU > 0)
                        {
                            GPUmetric.avg60Day = AsDouble(GPUmetric.avg60Day) + matchStats.AverageGPU;
                        }
                        if (double.IsFinite(matchStats.AverageMemoryUsed) && matchStats.AverageMemoryUsed > 0)
                        {
                            Memorymetric.avg60Day = AsDouble(Memorymetric.avg60Day) + matchStats.AverageMemoryUsed;
                        }

                        //sums added this match; the average is derived below
                        CPUmetric.totalsessions++;
						FPSmetric.totalsessions++;
						Latencymetric.totalsessions++;
						GPUmetric.totalsessions++;
						Memorymetric.totalsessions++;
						Signalmetric.totalsessions++;

						// All six counters rise together, so CPUmetric.totalsessions serves as the
						// shared match count. Only the first ten matches visited feed last10.
						if (CPUmetric.totalsessions <= 10)
                        {
                            FPSmetric.last10.Add(matchStats.AverageFPS);
                           
                            CPUmetric.last10.Add(matchStats.AverageCPU);
                            
                            Latencymetric.last10.Add(matchStats.AverageLatency);

                            GPUmetric.last10.Add(matchStats.AverageGPU);
                            
                            Memorymetric.last10.Add(matchStats.AverageMemoryUsed);
                             
                            Signalmetric.last10.Add(matchStats.AverageSignalStrength);
                        }

                        
                    }
                    catch (Exception innerEx)
                    {
                        Logger.Log($"SendUpdatedGameMetrics: Error processing match {innerEx.Message}");
                    }
                }

                //compute the per-metric averages from the accumulated sums, guarded against nulls,
                //zero sessions, and NaN/Infinity (NaN → null in JSON breaks the dashboard UI)
                try
                {
                    // Integer division truncates, so a rounded sum of 301 over 4 sessions gives
                    // 75. With no sessions, the average is 0.
                    FPSmetric.avg60Day = FPSmetric.totalsessions == 0 ? 0 : AsInt(FPSmetric.avg60Day) / FPSmetric.totalsessions;
                    Latencymetric.avg60Day = Latencymetric.totalsessions == 0 ? 0 : AsInt(Latencymetric.avg60Day) / Latencymetric.totalsessions;
                    Signalmetric.avg60Day = Signalmetric.totalsessions == 0 ? 0 : AsInt(Signalmetric.avg60Day) / Signalmetric.totalsessions;
                    //percentage metrics keep one decimal place
                    CPUmetric.avg60Day = SafeAvg(AsDouble(CPUmetric.avg60Day), CPUmetric.totalsessions);
                    GPUmetric.avg60Day = SafeAvg(AsDouble(GPUmetric.avg60Day), GPUmetric.totalsessions);
                    Memorymetric.avg60Day = SafeAvg(AsDouble(Memorymetric.avg60Day), Memorymetric.totalsessions);
					Logger.Log($"SendUpdatedGameMetrics: FPSmetric.avg60Day = {FPSmetric.avg60Day}");
					Logger.Log($"SendUpdatedGameMetrics: CPUmetric.avg60Day = {CPUmetric.avg60Day}");  
					Logger.Log($"SendUpdatedGameMetrics: Latencymetric.avg60Day = {Latencymetric.avg60Day}");
					Logger.Log($"SendUpdatedGameMetrics: GPUmetric.avg60Day = {GPUmetric.avg60Day}");                                                                                         
					Logger.Log($"SendUpdatedGameMetrics: Memorymetric.avg60Day = {Memorymetric.avg60Day}");
					Logger.Log($"SendUpdatedGameMetrics: Signalmetric.avg60Day = {Signalmetric.avg60Day}");

				}
                catch (Exception ex)
                {
					Logger.Log($"SendUpdatedGameMetrics: Error calculating averages: " + ex.Message);
					return false;
                }

                //get comp metrics
                try
                {
                    
                    // A missing comparison value is replaced by 0. The lookup goes through the
                    // supported-game branch of GetCompMetric whenever CurrentGame is supported.
                    FPSmetric.compAvg = GetCompMetric(CurrentGame, "FPS") ?? 0;
                    if (FPSmetric.compAvg != null)
                    {
                        CPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "CPU") ?? 0), 1);
                        Latencymetric.compAvg = GetCompMetric(CurrentGame, "Latency") ?? 0;
                        GPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "GPU") ?? 0), 1);
                        Memorymetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "Memory") ?? 0), 1);
                        Signalmetric.compAvg = GetCompMetric(CurrentGame, "Signal") ?? 0;
                    }
                    else if (GetCompMetric("All Games", "FPS") != null) //fall back on all games
                    {
                        FPSmetric.compAvg = GetCompMetric("All Games", "FPS") ?? 0;
                        CPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "CPU") ?? 0), 1);
                        Latencymetric.compAvg = GetCompMetric("All Games", "Latency") ?? 0;
                        GPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "GPU") ?? 0), 1);
                        Memorymetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "Memory") ?? 0), 1);
                        Signalmetric.compAvg = GetCompMetric("All Games", "Signal") ?? 0;
                    }
                    else
                    {
                        CPUmetric.compAvg = 0;
                        Latencymetric.compAvg = 0;
                        GPUmetric.compAvg = 0;
                        Memorymetric.compAvg = 0;
                        Signalmetric.compAvg = 0;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"SendUpdatedGameMetrics: Error calculating competitive averages: " + ex.Message);
                    return false;
                }

                //set Titles
                try
                {
                    // Both builders use the same titles and the same query text, so the client
                    // treats supported and other games alike.
                    SetMetricTitles(FPSmetric, bPlaying);
                    FPSmetric.query = "How is my FPS for this game? What is considered good? What can I do to improve FPS without upgrading my hardware?";
                    
                    SetMetricTitles(CPUmetric, bPlaying);
                    CPUmetric.query = "How is my CPU utilization for this game? What is considered good? What can I do to improve CPU utilization without upgrading my hardware?";
                    
                    SetMetricTitles(Latencymetric, bPlaying);
                    Latencymetric.query = "How is my Latency for this game? What is considered good? What can I do to improve Latency without upgrading my hardware?";
                    
                    SetMetricTitles(GPUmetric, bPlaying);
                    GPUmetric.query = "How is my GPU utilization for this game? What is considered good? What can I do to improve GPU utilization without upgrading my hardware?";
                    
                    SetMetricTitles(Memorymetric, bPlaying);
                    Memorymetric.query = "How is my memory utilization for this game? What is considered good? What can I do to improve memory utilization without upgrading my hardware ? ";
                    
                    SetMetricTitles(Signalmetric, bPlaying);
                    Signalmetric.query = "How is my WiFi for this game? What is considered good? What can I do to improve WiFi without upgrading my hardware?";

                }
                catch (Exception ex)
                {
					Logger.Log($"SendUpdatedGameMetrics: Error setting metric titles: " + ex.Message);
				}

                //format percentage metrics with one decimal place for the UI
                NormalizePercentageMetricForUi(CPUmetric);
                // Only in this builder are these four metrics turned into one-decimal strings,
                // comparison values included. FPS and latency stay numeric.
                NormalizePercentageMetricForUi(GPUmetric);
                NormalizePercentageMetricForUi(Memorymetric);
                NormalizePercentageMetricForUi(Signalmetric);

                Metrics.metrics.Add(FPSmetric);
                Metrics.metrics.Add(CPUmetric);
                Metrics.metrics.Add(Latencymetric);
                Metrics.metrics.Add(GPUmetric);
                Metrics.metrics.Add(Memorymetric);
                Metrics.metrics.Add(Signalmetric);

                Logger.Log("CPUmetric: " + CPUmetric.name + " " + CPUmetric.value?.ToString() + " " + CPUmetric.avg60Day?.ToString() + " " + CPUmetric.compAvg?.ToString());
                string jsonSerialized = JsonConvert.SerializeObject(Metrics);
                
                // Change detection compares whole JSON strings, so a change in any field, titles
                // included, counts as a change.
                if (jsonSerialized == lastGameMetrics && bAlwaysSend == false)
                {
                    Logger.Log("UIClient.SendUpdatedGameMetrics: No changes in metrics, not sending to client.");
                    return false; // No changes, do not send update
                }
                
                lastGameMetrics = jsonSerialized; // Update last sent game metrics

                Logger.Log("Sending updateMetrics for game " + CurrentGame);
                // Wait blocks until the send finishes. When reached from OnGameUpdateEvent or
                // UpdateGameMetrics, _lock stays held during the socket write.
                SendCommandToClientAsync("updateMetrics", jsonSerialized).Wait();
               
                return true;
            }
            catch(Exception Ex)
            {
                Logger.Log("UIClient.SendUpdatedGameMetrics: Error: " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the six metrics for a game without match records, using the stored session list.
        /// It sends "updateMetrics" unless nothing changed, and returns false when the game has no
        /// records or an average or comparison step throws.
        /// </summary>
        public static bool SendUpdatedGameMetrics(List<AppInfoExtended> appInfoExtendedList, int memoryinstalled, bool bAlwaysSend = false)
        {

            //get last play session vs 90 day data
            //get last match from list

            
            
            try
            {
                int count = 0;
                bool bPlaying = false;
                // The gate counts only exact FriendlyName matches. A CurrentGame that matches only
                // a process Name, or "All Games", needs some record whose friendly name is
                // literally that text, or the method returns false here.
                foreach (AppInfoExtended appInfo in appInfoExtendedList)
                {
                    if (appInfo != null && appInfo.FriendlyName == CurrentGame )
                    {
					    if(appInfo.IsRunning) { bPlaying = true; }
                        count++;
                    }
                }

                Logger.Log("SendUpdatedGameMetrics called for game: " + CurrentGame + " with " + count.ToString() + 
                    " entries out of  " + appInfoExtendedList.Count + " total entries.");

                if (count == 0 )
                {
                    Logger.Log("SendUpdatedGameMetrics: No records found for " + CurrentGame + ", not sending metrics.");
                    return false;
                }

                Metrics Metrics = new Metrics();
                Metrics.type = "Metrics";
                Metrics.metrics = new List<Metric>();



                Metric FPSmetric = new Metric { name = CurrentGame, metric = "FPS" };
                Metric Latencymetric = new Metric { name = CurrentGame, metric = "Latency" };
                Metric CPUmetric = new Metric { name = CurrentGame, metric = "CPU Usage" };
                Metric GPUmetric = new Metric { name = CurrentGame, metric = "GPU Usage" };
                Metric Memorymetric = new Metric { name = CurrentGame, metric = "Memory Usage" };
                Metric Signalmetric = new Metric { name = CurrentGame, metric = "Signal Strength" };

                bool bFirstMatch = true; // Flag to indicate if this is the first iteration
                // Index of the newest record that matches the game, recorded before the age and
                // data-quality filters. The fallback below uses it when every session gets
                // filtered out.
                int lastAppInfoIndex = -1;
                // The loop runs from newest to oldest, so the first session to pass the filters
                // supplies the last-session values.
                for (int i = appInfoExtendedList.Count - 1; i >= 0; i--)
                {
                    if (!appInfoExtendedList[i].bIsGame)
                    {
                        continue; // skip non-game processes
                    }

                    try
                    {
                        //build FPS metric
                        if (appInfoExtendedList[i].FriendlyName == CurrentGame ||
                            appInfoExtendedList[i].Name == CurrentGame || CurrentGame == "All Games")
                        {
                            // The loop accepts records matched by friendly name, by process name,
                            // or all games for "All Games". An empty friendly name is replaced
                            // with the process name in the stored entry itself.
                            if(String.IsNullOrEmpty(appInfoExtendedList[i].FriendlyName))
                            {
                                appInfoExtendedList[i].FriendlyName = appInfoExtendedList[i].Name;
                            }
                            if (lastAppInfoIndex == -1)
                            {
                                lastAppInfoIndex = i; // Record the index of the last AppInfoExtended for this game
                                
                            }

                            if (appInfoExtendedList[i].Endtime < DateTime.Now.AddDays(-90))
                            {
                                continue; // skip records that are older than 90 days
                            }

                            //skip sessions from a bad log
                            if (appInfoExtendedList[i].GetFPS() <= 0 ||
                                 appInfoExtendedList[i].GetAvgCPU() <= 0 ||
                                 appInfoExtendedList[i].GetLatency() <= 0 ||
                                 appInfoExtendedList[i].GetAvgGPU() <= 0 ||
                                 appInfoExtendedList[i].GetMemoryUsed(memoryinstalled) <= 0 ||
                                 appInfoExtendedList[i].GetSignal() <= 0)
                            {
                                // A session with any non-positive figure among FPS, CPU, latency,
                                // GPU, memory or signal is dropped entirely. It adds nothing to
                                // sums, counts or the graph.
                                Logger.Log("SendUpdatedGameMetrics: " + appInfoExtendedList[i].FriendlyName +
                                    " Name: " + appInfoExtendedList[i].Name + 
                                    " has bad data, skipping. FPS = " + appInfoExtendedList[i].GetFPS().ToString() 
                                    + "  Avg CPU = " + appInfoExtendedList[i].GetAvgCPU().ToString() 
                                    + " Latency = " + appInfoExtendedList[i].GetLatency().ToString()
                                    + " GPU  = " + appInfoExtendedList[i].GetAvgGPU().ToString()
                                    + " Memory Used = " + appInfoExtendedList[i].GetMemoryUsed(memoryinstalled).ToString()
                                    + " Signal Strength = " + appInfoExtendedList[i].GetSignal().ToString());
                                continue; // skip this match
                            }
                            if (bFirstMatch)
                            {
                                Logger.Log("SendUpdatedGameMetrics: Last session data for: " + 
                                    appInfoExtendedList[i].FriendlyName + 
                                    " Name:" + appInfoExtendedList[i].Name +
                                    " bInMatch : " + appInfoExtendedList[i].bInMatch +
                                    " TImeStamp " + appInfoExtendedList[i].TimeStamp
                                    );

                                bFirstMatch = false; // Reset the flag after the first iteration

                                FPSmetric.lastSession = FPSmetric.value = appInfoExtendedList[i].GetFPS();
                                CPUmetric.lastSession = CPUmetric.value = Math.Round(appInfoExtendedList[i].GetAvgCPU(), 1);
                                Latencymetric.lastSession = Latencymetric.value = appInfoExtendedList[i].GetLatency();
                                GPUmetric.lastSession = GPUmetric.value = Math.Round(appInfoExtendedList[i].GetAvgGPU(), 1);
                                Memorymetric.lastSession = Memorymetric.value = Math.Round(appInfoExtendedList[i].GetMemoryUsed(memoryinstalled), 1);
                                Signalmetric.lastSession = Signalmetric.value = appInfoExtendedList[i].GetSignal();

                                // For a running game, live readings replace the session values
                                // even when they are zero. This differs from the fallback path
                                // below, which keeps the session value when the live reading is
                                // zero.
                                if (appInfoExtendedList[i].IsRunning)
                                {
                                    if (appInfoExtendedList[i].IsRunning && appInfoExtendedList[i].FPSCurrent == 0)
                                    {
                                        Logger.Log("SendUpdatedGameMetrics: " +
                                            appInfoExtendedList[i].FriendlyName + " FPS is 0");
                                    }
                                    FPSmetric.value = appInfoExtendedList[i].FPSCurrent;
                                    CPUmetric.value = Math.Round(appInfoExtendedList[i].CPUCurrent, 1);
                                    Latencymetric.value = appInfoExtendedList[i].LatencyCurrent;
                                    GPUmetric.value = Math.Round(appInfoExtendedList[i].GPUCurrent, 1);
                                    Signalmetric.value = appInfoExtendedList[i].SignalCurrent;
                                    Memorymetric.value = Math.Round(appInfoExtendedList[i].GetMemoryUsedCurrent(memoryinstalled), 1);
                                    FPSmetric.bIsRunning = CPUmetric.bIsRunning = Latencymetric.bIsRunning = GPUmetric.bIsRunning = Memorymetric.bIsRunning = Signalmetric.bIsRunning = appInfoExtendedList[i].IsRunning;
                                }
                            }
                            //graph last 90 days
                            FPSmetric.avg60Day = appInfoExtendedList[i].GetFPS() +  Convert.ToInt32(FPSmetric.avg60Day);
                            // These sums round through Convert.ToInt32, which also uses banker's
                            // rounding. Sums of 30.5 then 31 become 30 + 31 = 61.
                            Latencymetric.avg60Day = appInfoExtendedList[i].GetLatency() + Convert.ToInt32(Latencymetric.avg60Day);
                            Signalmetric.avg60Day = appInfoExtendedList[i].GetSignal() + Convert.ToInt32(Signalmetric.avg60Day);

                            // skip zero samples so partial logs don't drag the average down
                            double avgCPU60 = appInfoExtendedList[i].GetAvgCPU();
                            // CPU, GPU and memory are summed as doubles, and only finite positive
                            // values are added.
                            if (double.IsFinite(avgCPU60) && avgCPU60 > 0)
                            {
                                CPUmetric.avg60Day = avgCPU60 + Convert.ToDouble(CPUmetric.avg60Day);
                            }
                            double avgGPU60 = appInfoExtendedList[i].GetAvgGPU();
                            if (double.IsFinite(avgGPU60) && avgGPU60 > 0)
                            {
                                GPUmetric.avg60Day = avgGPU60 + Convert.ToDouble(GPUmetric.avg60Day);
                            }
                            double memUsed60 = appInfoExtendedList[i].GetMemoryUsed(memoryinstalled);
                            if (double.IsFinite(memUsed60) && memUsed60 > 0)
                            {
                                Memorymetric.avg60Day = memUsed60 + Convert.ToDouble(Memorymetric.avg60Day);
                            }

                            //sums added this session; the 90 day average is derived below
                            CPUmetric.totalsessions++;
                            FPSmetric.totalsessions++;
                            Latencymetric.totalsessions++;
                            GPUmetric.totalsessions++;
                            Memorymetric.totalsessions++;
                            Signalmetric.totalsessions++;

                            // The first ten surviving sessions, newest first, become the graph
                            // points for each metric.
                            if (CPUmetric.totalsessions <= 10)
                            {
                                if (appInfoExtendedList[i].GetFPS() > 0)
                                {
                                    FPSmetric.last10.Add(appInfoExtendedList[i].GetFPS());
                                }
                                if (appInfoExtendedList[i].GetAvgCPU() > 0)
                                {
                                    CPUmetric.last10.Add(appInfoExtendedList[i].GetAvgCPU());
                                }
                                if (appInfoExtendedList[i].GetLatency() > 0)
                                {
                                    Latencymetric.last10.Add(appInfoExtendedList[i].GetLatency());
                                }

                                if (appInfoExtendedList[i].GetAvgGPU() > 0)
                                {
                                    GPUmetric.last10.Add(appInfoExtendedList[i].GetAvgGPU());
                                }
                                if (appInfoExtendedList[i].GetMemoryUsed(memoryinstalled) > 0)
                                {
                                    Memorymetric.last10.Add(appInfoExtendedList[i].GetMemoryUsed(memoryinstalled));
                                }
                                if (appInfoExtendedList[i].GetSignal() > 0)
                                {
                                    Signalmetric.last10.Add(appInfoExtendedList[i].GetSignal());
                                }
                                
                            }
                            
                        }

                    }
                    catch (Exception innerEx)
                    {
                        Logger.Log($"SendUpdatedGameMetrics: Error processing appInfoExtendedList[{i}]: {innerEx.Message}");
                    }
                }

                // No session passed the filters. The newest matching record is then used as-is,
                // bad figures included, and counted as a single session so the divisions below
                // return its own values.
                if (FPSmetric.totalsessions == 0)
                {
                    int index = lastAppInfoIndex;
                    try
                    {
						// -1 means no record of any age matched the game, so there is nothing to
						// show.
						if (lastAppInfoIndex == -1)
						{
							//if for some reason there is no records, log the issue and return false
							Logger.Log($"SendUpdatedGameMetrics: No records found for {CurrentGame}, returning false.");
							return false;

						}

						//use the last record for the game as is
						FPSmetric.lastSession = FPSmetric.value = appInfoExtendedList[index].GetFPS();
						CPUmetric.lastSession = CPUmetric.value = Math.Round(appInfoExtendedList[index].GetAvgCPU(), 1);
						Latencymetric.lastSession = Latencymetric.value = appInfoExtendedList[index].GetLatency();
						GPUmetric.lastSession = GPUmetric.value = Math.Round(appInfoExtendedList[index].GetAvgGPU(), 1);
						Memorymetric.lastSession = Memorymetric.value = Math.Round(appInfoExtendedList[index].GetMemoryUsed(memoryinstalled), 1);
						Signalmetric.lastSession = Signalmetric.value = appInfoExtendedList[index].GetSignal();

						// Here each live reading replaces the stored value only when it is
						// nonzero. Zero FPS, CPU and GPU readings are logged.
						if (appInfoExtendedList[index].FPSCurrent != 0)
						{
							FPSmetric.value = appInfoExtendedList[index].FPSCurrent;
						}
                        else
                        {
							Logger.Log("SendUpdatedGameMetrics: " +
						    appInfoExtendedList[index].FriendlyName + " FPS is 0");
						}

						if (Math.Round(appInfoExtendedList[index].CPUCurrent, 1) != 0)
						{
							CPUmetric.value = Math.Round(appInfoExtendedList[index].CPUCurrent, 1);
						}
                        else
                        {
							Logger.Log("SendUpdatedGameMetrics: " +
								appInfoExtendedList[index].FriendlyName + " CPU is " + Math.Round(appInfoExtendedList[index].CPUCurrent, 1).ToString());
						}

						if (appInfoExtendedList[index].LatencyCurrent != 0)
						{
							Latencymetric.value = appInfoExtendedList[index].LatencyCurrent;
						}

						if (Math.Round(appInfoExtendedList[index].GPUCurrent, 1) != 0)
						{
							GPUmetric.value = Math.Round(appInfoExtendedList[index].GPUCurrent, 1);
						}
                        else
                        {
							Logger.Log("SendUpdatedGameMetrics: " +
								appInfoExtendedList[index].FriendlyName + " GPU is " + Math.Round(appInfoExtendedList[index].GPUCurrent, 1).ToString());
						}

						if (Math.Round(appInfoExtendedList[index].GetCurrentMemoryUsed(memoryinstalled), 1) != 0)
						{
							Memorymetric.value = Math.Round(appInfoExtendedList[index].GetCurrentMemoryUsed(memoryinstalled), 1);
						}

						if (appInfoExtendedList[index].SignalCurrent != 0)
						{
							Signalmetric.value = appInfoExtendedList[index].SignalCurrent;
						}

						FPSmetric.bIsRunning = CPUmetric.bIsRunning = Latencymetric.bIsRunning = GPUmetric.bIsRunning = Memorymetric.bIsRunning = Signalmetric.bIsRunning = appInfoExtendedList[index].IsRunning;
					}
					catch(Exception ex)
                    {
						Logger.Log($"SendUpdatedGameMetrics: Error processing lastAppInfo: {ex.Message}");
						return false;
					}

					try
					{
                        // Setting the sums to this record's own averages, with totalsessions set
                        // to 1 below, makes the averaging step hand them back unchanged.
                        FPSmetric.avg60Day = appInfoExtendedList[index].GetFPS();
                        CPUmetric.avg60Day = appInfoExtendedList[index].GetAvgCPU();
						Latencymetric.avg60Day = appInfoExtendedList[index].GetLatency();
						GPUmetric.avg60Day = appInfoExtendedList[index].GetAvgGPU();
						Memorymetric.avg60Day = appInfoExtendedList[index].GetMemoryUsed(memoryinstalled);
						Signalmetric.avg60Day = appInfoExtendedList[index].GetSignal();

						CPUmetric.totalsessions = 1;
						FPSmetric.totalsessions = 1;
						Latencymetric.totalsessions = 1;
						GPUmetric.totalsessions = 1;
						Memorymetric.totalsessions = 1;
						Signalmetric.totalsessions = 1;

						if (CPUmetric.totalsessions <= 10)
						{
							
							if (appInfoExtendedList[index].GetFPS() > 0)
							{
								FPSmetric.last10.Add(appInfoExtendedList[index].GetFPS());
							}
							if (appInfoExtendedList[index].GetAvgCPU() > 0)
							{
								CPUmetric.last10.Add(appInfoExtendedList[index].GetAvgCPU());
							}
							if (appInfoExtendedList[index].GetLatency() > 0)
							{
								Latencymetric.last10.Add(appInfoExtendedList[index].GetLatency());
							}

							if (appInfoExtendedList[index].GetAvgGPU() > 0)
							{
								GPUmetric.last10.Add(appInfoExtendedList[index].GetAvgGPU());
							}
							if (appInfoExtendedList[index].GetMemoryUsed(memoryinstalled) > 0)
							{
								Memorymetric.last10.Add(appInfoExtendedList[index].GetMemoryUsed(memoryinstalled));
							}
							if (appInfoExtendedList[index].GetSignal() > 0)
							{
								Signalmetric.last10.Add(appInfoExtendedList[index].GetSignal());
							}

						}
					}
					catch(Exception ex)
                    {
						Logger.Log($"SendUpdatedGameMetrics: Error processing lastAppInfo averages: {ex.Message}");
						return false;
					}

				}
                
                try
                {
					try
					{
						// The (int) cast unboxes avg60Day, so it succeeds only when the stored sum
						// is a boxed int. Any exception lands in the catch, which uses the
						// metric's displayed value as the average.
						FPSmetric.avg60Day = (int)FPSmetric.avg60Day / FPSmetric.totalsessions;
						Logger.Log("SendUpdatedGameMetrics: FPSmetric.avg60Day = " + FPSmetric.avg60Day.ToString());
					}
					catch (Exception e) 
                    {
						Logger.Log("SendUpdatedGameMetrics: Error calculating FPSmetric.avg60Day: " + e.Message);
                        Logger.Log("SendUpdatedGameMetrics: FPSmetric.avg60Day = " + FPSmetric.avg60Day.ToString()
                            + "  FPSMetric.totalsessions " + FPSmetric.totalsessions.ToString());
                        FPSmetric.avg60Day = FPSmetric.value;
                    }
					try
					{
						// The sum is converted to double and rounded to one decimal. For example,
						// 100 over 3 sessions gives 33.3.
						CPUmetric.avg60Day = Math.Round(Convert.ToDouble(CPUmetric.avg60Day) / CPUmetric.totalsessions, 1);
						Logger.Log("SendUpdatedGameMetrics: CPUmetric.avg60Day = " + CPUmetric.avg60Day.ToString());
					}
					catch (Exception e)
					{
						Logger.Log("SendUpdatedGameMetrics: Error calculating CPUmetric.avg60Day: " + e.Message);
						Logger.Log("SendUpdatedGameMetrics: CPUmetric.avg60Day = " + CPUmetric.avg60Day.ToString()
							+ "  CPUMetric.totalsessions " + CPUmetric.totalsessions.ToString());
						CPUmetric.avg60Day = CPUmetric.value;
					}
					try
					{
						Latencymetric.avg60Day = (int)Latencymetric.avg60Day / Latencymetric.totalsessions;
						Logger.Log("SendUpdatedGameMetrics: Latencymetric.avg60Day = " + Latencymetric.avg60Day.ToString());
					}
					catch (Exception e)
					{
						Logger.Log("SendUpdatedGameMetrics: Error calculating Latencymetric.avg60Day: " + e.Message);
						Logger.Log("SendUpdatedGameMetrics: Latencymetric.avg60Day = " + Latencymetric.avg60Day.ToString()
							+ "  LatencyMetric.totalsessions " + Latencymetric.totalsessions.ToString());
						Latencymetric.avg60Day = Latencymetric.value;
					}
					try
					{
						GPUmetric.avg60Day = Math.Round(Convert.ToDouble(GPUmetric.avg60Day) / GPUmetric.totalsessions, 1);
						Logger.Log("SendUpdatedGameMetrics: GPUmetric.avg60Day = " + GPUmetric.avg60Day.ToString());
					}
					catch (Exception ex)
					{
						Logger.Log("SendUpdatedGameMetrics: Error calculating GPUmetric.avg60Day: " + ex.Message);
						Logger.Log("SendUpdatedGameMetrics: GPUmetric.avg60Day = " + GPUmetric.avg60Day.ToString()
							+ "  GPUMetric.totalsessions " + GPUmetric.totalsessions.ToString());
						GPUmetric.avg60Day = GPUmetric.value;
					}
					try
					{
					    Memorymetric.avg60Day = Math.Round(Convert.ToDouble(Memorymetric.avg60Day) / Memorymetric.totalsessions, 1);
						Logger.Log("SendUpdatedGameMetrics: Memorymetric.avg60Day = " + Memorymetric.avg60Day.ToString());
					}
					catch (Exception e)
					{
						Logger.Log("SendUpdatedGameMetrics: Error calculating Memorymetric.avg60Day: " + e.Message);
						Logger.Log("SendUpdatedGameMetrics: Memorymetric.avg60Day = " + Memorymetric.avg60Day.ToString()
							+ "  MemoryMetric.totalsessions " + Memorymetric.totalsessions.ToString());
						Memorymetric.avg60Day = Memorymetric.value;
					}
					try
					{
						Signalmetric.avg60Day = (int)Signalmetric.avg60Day / Signalmetric.totalsessions;
						Logger.Log("SendUpdatedGameMetrics: Signalmetric.avg60Day = " + Signalmetric.avg60Day.ToString());
					}
					catch (Exception e)
					{
						Logger.Log("SendUpdatedGameMetrics: Error calculating Signalmetric.avg60Day: " + e.Message);
						Logger.Log("SendUpdatedGameMetrics: Signalmetric.avg60Day = " + Signalmetric.avg60Day.ToString() + "  SignalMetric.totalsessions " + Signalmetric.totalsessions.ToString());
						Signalmetric.avg60Day = Signalmetric.value;	
					}
				}
                catch(Exception ex)
                {
					Logger.Log($"SendUpdatedGameMetrics: Error calculating averages: " + ex.Message);
					return false;
                }
                //get comp metrics
                try
                {
                    // Comparison values are looked up the same way as in the supported-game
                    // builder, with null results becoming 0.
                    FPSmetric.compAvg =   GetCompMetric(CurrentGame, "FPS") ?? 0;
                    if (FPSmetric.compAvg != null)
                    {
                        CPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "CPU") ?? 0),1);
                        Latencymetric.compAvg = GetCompMetric(CurrentGame, "Latency") ?? 0;
                        GPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "GPU") ?? 0),1);
                        Memorymetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric(CurrentGame, "Memory") ?? 0),1);
                        Signalmetric.compAvg = GetCompMetric(CurrentGame, "Signal") ?? 0;
                    }
                    else if (GetCompMetric("All Games", "FPS") != null) //fall back on all games
					{
                        FPSmetric.compAvg = GetCompMetric("All Games", "FPS") ?? 0;
                        CPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "CPU") ?? 0), 1);
                        Latencymetric.compAvg = GetCompMetric("All Games", "Latency") ?? 0;
                        GPUmetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "GPU") ?? 0), 1);
                        Memorymetric.compAvg = Math.Round(Convert.ToDouble(GetCompMetric("All Games", "Memory") ?? 0), 1);
                        Signalmetric.compAvg = GetCompMetric("All Games", "Signal") ?? 0;
                    }
					else
                    {
						CPUmetric.compAvg = 0;
						Latencymetric.compAvg = 0;
						GPUmetric.compAvg = 0;
						Memorymetric.compAvg = 0;
						Signalmetric.compAvg = 0;

					}
                }
				catch (Exception ex)
                {
					Logger.Log($"SendUpdatedGameMetrics: Error calculating averages: " + ex.Message);
					return false;
				}

                try
                {
                    
                    SetMetricTitles(FPSmetric, bPlaying);
                    FPSmetric.query = "How is my FPS for this game? What is considered good? What can I do to improve FPS without upgrading my hardware?";

                    SetMetricTitles(CPUmetric, bPlaying);
                    CPUmetric.query = "How is my CPU utilization for this game? What is considered good? What can I do to improve CPU utilization without upgrading my hardware?";

                    SetMetricTitles(Latencymetric, bPlaying);
                    Latencymetric.query = "How is my Latency for this game? What is considered good? What can I do to improve Latency without upgrading my hardware?";

                    SetMetricTitles(GPUmetric, bPlaying);
                    GPUmetric.query = "How is my GPU utilization for this game? What is considered good? What can I do to improve GPU utilization without upgrading my hardware?";
                    
                    SetMetricTitles(Memorymetric, bPlaying);
                    Memorymetric.query = "How is my memory utilization for this game? What is considered good? What can I do to improve memory utilization without upgrading my hardware ? ";
                    
                    SetMetricTitles(Signalmetric, bPlaying);
                    Signalmetric.query = "How is my WiFi for this game? What is considered good? What can I do to improve WiFi without upgrading my hardware?";

                }
                catch (Exception ex)
                {
					Logger.Log($"SendUpdatedGameMetrics: Error setting metric titles: " + ex.Message);
				}


                // The metrics are added in the same order as in the supported-game builder.
                Metrics.metrics.Add(FPSmetric);
                Metrics.metrics.Add(CPUmetric);
                Metrics.metrics.Add(Latencymetric);
                Metrics.metrics.Add(GPUmetric);
                Metrics.metrics.Add(Memorymetric);
                Metrics.metrics.Add(Signalmetric);

                Logger.Log("CPUmetric: " + CPUmetric.name + " " + CPUmetric.value?.ToString() + " " + CPUmetric.avg60Day?.ToString() + " " + CPUmetric.compAvg?.ToString());
                string jsonSerialized = JsonConvert.SerializeObject(Metrics);
                // Shares lastGameMetrics with the other builder, so a resend counts as unchanged
                // only when it matches the last payload either builder sent.
                if (jsonSerialized == lastGameMetrics && bAlwaysSend == false)
                {
                    Logger.Log("UIClient.SendUpdatedGameMetrics: No changes in metrics, not sending to client.");
                    return false; // No changes, do not send update
                }

                lastGameMetrics = jsonSerialized; // Update last sent game metrics

                Logger.Log("Sending updateMetrics for game " + CurrentGame);
                // This send is not awaited, unlike the supported-game builder's Wait, so the
                // method returns true before the message is written.
                SendCommandToClientAsync("updateMetrics", jsonSerialized);
            }
            catch(Exception Ex)
            {
                Logger.Log("UIClient.SendUpdatedGameMetrics:Error: " + Ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces two JSON strings for a game without match records: up to ten recent session
        /// records for a graph, and one object averaging every valid session of the last 90 days.
        /// Sessions are matched by friendly name, or all are taken for "All Games".
        /// </summary>
        public static bool GetUnsupportedGameMetrics(List<AppInfoExtended> appInfoExtendedList, Int32 memoryinstalled, out string gamemetricslist, out string averagegamemetrics)
        {
            gamemetricslist = "";
            averagegamemetrics = "";
            try
            {
                // metrics of the last 90 days, up to the last 10 sessions on the graph
                // average of all sessions in the jsonstring
                List<MatchSystemMetrics> MatchSystemMetricsList = new List<MatchSystemMetrics>();
                MatchSystemMetricsNum avgMatchSystemMetrics = new MatchSystemMetricsNum();

                // Caps only the graph list. The averages below still include every qualifying
                // session.
                Int32 maxMatches = 10; // How many matches are captured for the graph
                Int32 matchCount = 0; //total number of matches
                for (int i = appInfoExtendedList.Count - 1; i >= 0; i--)
                {
                    if (!appInfoExtendedList[i].bIsGame)
                    {
                        continue; // skip non-game processes
                    }

                    if (appInfoExtendedList[i].FriendlyName == CurrentGame || CurrentGame == "All Games")
                    {
                        if (appInfoExtendedList[i].Endtime < DateTime.Now.AddDays(-90))
                        {
                            continue; // skip records that are older than 90 days
                        }

                        // The same six-figure quality filter as in SendUpdatedGameMetrics. A
                        // session with any figure at zero or below is left out of both outputs.
                        if (appInfoExtendedList[i].GetFPS() <= 0 ||
                                 appInfoExtendedList[i].GetAvgCPU() <= 0 ||
                                 appInfoExtendedList[i].GetLatency() <= 0 ||
                                 appInfoExtendedList[i].GetAvgGPU() <= 0 ||
                                 appInfoExtendedList[i].GetMemoryUsed(memoryinstalled) <= 0 ||
                                 appInfoExtendedList[i].GetSignal() <= 0)
                        {
                            continue; // skip bad data, one might be simple cpu or wifi problem. 
                        }

                        MatchSystemMetrics? matchSystemMetrics = null;
                        appInfoExtendedList[i].GetMatchSystemMetrics(memoryinstalled, out matchSystemMetrics);
                        // A session whose conversion yields null is left out of the graph but
                        // still counts toward the averages.
                        if (matchSystemMetrics != null && MatchSystemMetricsList.Count < maxMatches)
                        {
                            MatchSystemMetricsList.Add(matchSystemMetrics); // add to the list for graphing
                        }

                        avgMatchSystemMetrics.AverageFPS += appInfoExtendedList[i].GetFPS();
                        // CPU and GPU percentages are scaled to fractions here, so 45 becomes
                        // 0.45. The other fields keep their own units.
                        avgMatchSystemMetrics.AverageCPU += (appInfoExtendedList[i].GetAvgCPU()) / 100.0f;
                        avgMatchSystemMetrics.AverageLatency += appInfoExtendedList[i].GetLatency();
                        avgMatchSystemMetrics.AverageGPU += (appInfoExtendedList[i].GetAvgGPU()) / 100.0f;
                        avgMatchSystemMetrics.AverageMemoryUsed += appInfoExtendedList[i].GetMemoryUsed(memoryinstalled);
                        avgMatchSystemMetrics.AverageSignalStrength += appInfoExtendedList[i].GetSignal();
                        avgMatchSystemMetrics.Duration += appInfoExtendedList[i].Duration;
                        matchCount+= 1; // increment the total match count
                    }
                }

                // Every graph entry comes with a matchCount increment, so a non-empty list
                // guarantees matchCount is at least 1 before the divisions. Sessions that are
                // counted but have no graph entry still yield false.
                if (MatchSystemMetricsList.Count == 0)
                {
                    return false; // no matches found, return false
                }

                avgMatchSystemMetrics.AverageFPS = (avgMatchSystemMetrics.AverageFPS / matchCount);
                avgMatchSystemMetrics.AverageCPU = (avgMatchSystemMetrics.AverageCPU / matchCount);
                avgMatchSystemMetrics.AverageLatency = (avgMatchSystemMetrics.AverageLatency / matchCount);
                avgMatchSystemMetrics.AverageGPU = (avgMatchSystemMetrics.AverageGPU / matchCount);
                avgMatchSystemMetrics.AverageMemoryUsed = (avgMatchSystemMetrics.AverageMemoryUsed / matchCount);
                avgMatchSystemMetrics.AverageSignalStrength = (avgMatchSystemMetrics.AverageSignalStrength / matchCount);
                avgMatchSystemMetrics.Duration = (avgMatchSystemMetrics.Duration / matchCount);
                var avgMatchSystemMetricsTemplate = new AvgMatchSystemMetrics();
                // The averaged figures are turned into JSON by the template's ToString overload,
                // not by JsonConvert.
                averagegamemetrics = avgMatchSystemMetricsTemplate.ToString(avgMatchSystemMetrics); // convert to JSON string
                gamemetricslist = JsonConvert.SerializeObject(MatchSystemMetricsList);

                return true;
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.SendUpdatedGameMetrics:Error: " + Ex.Message);
                return false;
            }
        }

       /// <summary>
       /// Returns one comparison figure for a game, or null when none is found. Supported games
       /// read it from their competitive data payload, other games from compGameMetricsList, and
       /// TimePlayed always comes from compGameMetricsList.
       /// </summary>
       public static object? GetCompMetric(string game, string metric)
        {
            if(IsGameSupported(game))
            {
				try
				{
                    string? competitiveData = GetCompDataString(game);
                    if (string.IsNullOrEmpty(competitiveData))
                    {
                        Logger.Log("GetCompMetric: No competitive data available for supported game " + game);
                        return null;
                    }

                    // The competitive payload is wrapped: the outer object carries a JSONString
                    // field whose text is itself JSON, so it is parsed twice.
                    var jsonAnswer = JsonConvert.DeserializeObject<JObject>(competitiveData);
                    if (jsonAnswer == null)
                    {
                        Logger.Log("GetCompMetric: Failed to parse competitive data JSON for " + game);
                        return null;
                    }

                    var data = jsonAnswer["JSONString"];
                    if (data == null || string.IsNullOrWhiteSpace(data.ToString()))
                    {
                        Logger.Log("GetCompMetric: Missing JSONString competitive payload for " + game);
                        return null;
                    }

                    JObject? jsonObject = JsonConvert.DeserializeObject<JObject>(data.ToString());
                    if (jsonObject == null)
                    {
                        Logger.Log("GetCompMetric: Failed to parse JSONString payload for " + game);
                        return null;
                    }

                    switch (metric)
                    {
                        case "FPS":
						    // A missing average field becomes 0 instead of null, so for a
						    // supported game with a payload, the caller's fallback to "All Games"
						    // never triggers.
						    return Math.Round(jsonObject.Value<double?>("AverageFPS") ?? 0, 1);
						    
					    case "CPU":
						    return Math.Round(jsonObject.Value<double?>("AverageCPU") ?? 0, 1);

					    case "GPU":
						    return Math.Round(jsonObject.Value<double?>("AverageGPU") ?? 0, 1);

					    case "Memory":
						    return Math.Round(jsonObject.Value<double?>("AverageMemoryUsed") ?? 0, 1);

					    case "Signal":
						    return Math.Round(jsonObject.Value<double?>("AverageSignalStrength") ?? 0, 1);

					    case "Latency":
						    // Latency is rounded to a whole number, and the other figures to one
						    // decimal.
						    return Math.Round(jsonObject.Value<double?>("AverageLatency") ?? 0, 0);

                        case "TimePlayed":
                            // Matches when a stored GameName contains the requested name. The
                            // first such entry is used, so a shorter name can match a longer one.
                            var g = compGameMetricsList.Find(x => (x.GameName != null && x.GameName.Contains(game)));
                            if (g == null)
                            {
                                Logger.Log("GetCompMetric: compGameMetrics is null for game " + game);
                                return null;
                            }

                            return g.GameTime;
                            
                        default:
							Logger.Log("GetCompMetric: Metric " + metric + " not found for game " + game);
							return null;

					}
				}
                catch(Exception ex)
                {
					Logger.Log("GetCompMetric: Error getting competitive data for " + game + ": " + ex.Message);
					return null;
				}

			}
            else
            {
                if(compGameMetricsList == null)
                {
                    Logger.Log("GetCompMetric: compGameMetricsList is null");
                    return null;
                }
                else if (compGameMetricsList.Count == 0)
                {
                    Logger.Log("GetCompMetric: compGameMetricsList has no entries");
                    return null;
                }
                
                // Returns the raw stored field for the metric, with no rounding, unlike the
                // supported-game branch.
                if (compGameMetricsList.Exists(x => (x.GameName != null && x.GameName.Contains(game))))
               {
                    var g = compGameMetricsList.Find(x => (x.GameName != null && x.GameName.Contains(game)));
                    if (g == null)
                    {
                        Logger.Log("GetCompMetric: compGameMetrics is null for game " + game);
                        return null;
                    }

					switch (metric)
					{
						case "FPS":
							return g.FPS;
						case "CPU":
							return g.CPU;
						case "GPU":
							return g.GPU;
						case "Memory":
                            return g.Memory;
						case "Signal":
							return g.Signal;
						case "Latency":
							return g.Latency;
                        case "TimePlayed":
                            return g.GameTime;
						default:
                            Logger.Log("GetCompMetric: Metric " + metric + " not found for game " + game);
							return null;

					}
				}
                else
                {
                    Logger.Log("GetCompMetric: Game " + game + " not found in compGameMetricsList, with " + compGameMetricsList.Count + " records");
                    return null;
				}
               
            }
		}
		
        public static bool UpdateCompData(List<CompGameMetrics> compgamemetricslist)
        {
            // Stores the caller's list itself, so later changes the caller makes to that list are
            // seen here.
            compGameMetricsList = compgamemetricslist;
            return true;
        }

        public static bool SetWebSocketServer(WebSocketServer server)
        {
            Server = server;
            return true;
        }

        public static bool SetCurrentGame(string? game, bool bAlwaysSend = false)
        {
            // Sends "setCurrentGame" only when the selection actually changes, or when bAlwaysSend
            // asks for it. It returns true only on a change, and null is accepted as a game.
            if(CurrentGame != game)
            {
                CurrentGame = game;
                Logger.Log("UIClient.SetCurrentGame: Setting current game to " + CurrentGame);
                SendCurrentGame();
                return true;
            }
            if(bAlwaysSend) { SendCurrentGame(); }   
            return false;
        }

        public static bool SendCurrentGame()
        {
            try
            {
                // The game must already appear in the last list sent. Before the first
                // SendUpdatedGameList, or for a game not in that list, nothing is sent and false
                // is returned.
                Game? game = OldGamesList.FirstOrDefault(x => x.value == CurrentGame);
                string gameid = GetGameID(CurrentGame, CurrentGame);

                if(game == null) { return false; }

                // Updates the image paths on the stored Game object in place, so OldGamesList
                // keeps the refreshed paths.
                game.cardImagePath = GetGameCardImagePath(gameid);
                    game.bannerImagePath = GetGameBannerImagePath(gameid);

                string jsonSerialized = JsonConvert.SerializeObject(game);
                Logger.Log("setCurrentGame: Setting game to " + CurrentGame);
                SendCommandToClientAsync("setCurrentGame", jsonSerialized);
			}
            catch (Exception Ex)
            {
                Logger.Log("UIClient.SendCurrentGame:Error: " + Ex.Message);
                return false;
            }
            return true;
        }

        // Returns a fully-qualified path to the game card image for the given game ID.
        // Centralized here so future per-game image overrides only need one edit.
        private static string GetGameCardImagePath(string? gameid)
        {
            string id = (!string.IsNullOrEmpty(gameid) && gameid != "-1") ? gameid : "default";
            // Null, empty and "-1" ids all use the default images. For example, "All Games" has id
            // "-1" and gets Resources\game_card_default.png.
            return ProcessUtils.GetFullyQualifiedFileName("Resources\\game_card_" + id + ".png");
        }

        private static string GetGameBannerImagePath(string? gameid)
        {
            string id = (!string.IsNullOrEmpty(gameid) && gameid != "-1") ? gameid : "default";
            return ProcessUtils.GetFullyQualifiedFileName("Resources\\game_banner_" + id + ".png");
        }

        // Lightweight notification sent when a game has been detected as running. Carries no
        // performance data — metrics updates still flow through updateMetrics.
        public static bool NotifyNewGame(string GameName, bool iselevated, int width, int height, nint? currentWindowHandle = null )
        {
            // The selection changes and is announced even for unsupported games. Only the
            // "notifyNewGame" message itself is held back when the id is "-1".
            SetCurrentGame(GameName, bAlwaysSend: true);
            Notify notify = new Notify();
            notify.gameID = GetGameID(GameName, GameName);
            notify.label = GameName;
            notify.value = GameName;
            notify.width = width;
            notify.height = height;
            notify.isElevated = iselevated;
            notify.cardImagePath = GetGameCardImagePath(notify.gameID);
            notify.bannerImagePath = GetGameBannerImagePath(notify.gameID);
            if (notify.gameID == "-1") {return false;}
            string jsonSerialized = JsonConvert.SerializeObject(notify);
            Logger.Log("notifyNewGame: Notifying focus game " + GameName);
            SendCommandToClientAsync("notifyNewGame", jsonSerialized);
            return true;
        }

        public static string GetActiveGameProcessName()
        {
            string gameprocessname = "";
            try
            {
                // If several running entries carry the current game's name, the last one in the
                // list supplies the process name. It returns "" when none is running.
                foreach (AppInfoExtended appInfoExtended in lastappInfoExtendedList)
                {
                    if(appInfoExtended.FriendlyName == CurrentGame && appInfoExtended.IsRunning)
                    {
                        gameprocessname = appInfoExtended.Name;
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.GetActiveGameProcessName:Error: " + Ex.Message);
                gameprocessname = "";
            }
            return gameprocessname;
        }

        public static bool IsGameRunning(string GameName)
        {
            bool bGameRunning = false;
            try
            {
                // True when any game entry has this friendly name, whether or not that entry's
                // IsRunning is set.
                foreach (AppInfoExtended appInfoExtended in lastappInfoExtendedList)
                {
                    if (appInfoExtended.FriendlyName == GameName && appInfoExtended.bIsGame)
                    {
                        bGameRunning = true;
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("UIClient.IsGameRunning:Error: " + Ex.Message);
                bGameRunning = false;
            }
            return bGameRunning;
        }
        
        public static bool SendLastPlayedGame()
        {
            try
            {
                // The name can be the "No games played" placeholder. It is not in OldGamesList, so
                // a Game with id "-1" and default images is built for it below.
                string lastplayedgame = GetLastGamePlayed();
                Game? game = OldGamesList.FirstOrDefault(x => x.value == lastplayedgame);
				
                string gameid= GetGameID(lastplayedgame, lastplayedgame);
                
				if (game == null)
				{
					Logger.Log("SendLastPlayedGame: Game '" + lastplayedgame + "' not found in OldGamesList, creating new Game object");
					game = new Game();
                    game.gameID = gameid;
                    game.label = lastplayedgame;
					game.value = lastplayedgame;
				}
                
                game.cardImagePath = GetGameCardImagePath(gameid);
                    game.bannerImagePath = GetGameBannerImagePath(gameid);
                
				string jsonSerialized = JsonConvert.SerializeObject(game);
				Logger.Log("SendtLastPlayedGame: Sending " + lastplayedgame);
				SendCommandToClientAsync("setLastPlayedGame", jsonSerialized);
			}
            catch (Exception Ex)
            {
                Logger.Log("UIClient.SetLastPlayedGame:Error: " + Ex.Message);
                return false;
            }
            return true;
        }

        public static bool GetAllGameData(out string gameData)
        {
            bool bSuccess = false;
            // Game stats are preferred when they exist. For a supported game without them, the
            // method returns false with an empty string.
            gameData = GameSystemStats.GetAllGameStats(CurrentGame) ?? "";
            if (!String.IsNullOrEmpty(gameData))
            {
                return bSuccess = true;

            }
            else if (!IsGameSupported(CurrentGame))
            {
				string averagegamemetrics;
                // For other games, the graph JSON from GetUnsupportedGameMetrics becomes the data,
                // and the averages string is discarded.
                GetUnsupportedGameMetrics(lastappInfoExtendedList, MemoryInstalled, out gameData, out averagegamemetrics);
                if (!String.IsNullOrEmpty(gameData))
                {
					bSuccess = true;
				}
			}
            return bSuccess;
        }

        public static bool GetAIAnalysisAsync( string gmeAnalysisRequestClientString, bool bIncludeData = false)
        {
            // Async LLM analysis is handled by LLMObject
            return LLMObject.GetAIAnalysisAsync(CurrentGame, lastappInfoExtendedList, MemoryInstalled, gmeAnalysisRequestClientString, bIncludeData);
        }

        public static string? GetCompDataString(string game)
        {
            string? retval = null;
            try
            {
                // A game with its own stats handler supplies competitive data keyed by its game
                // id. Otherwise a matching compGameMetricsList entry is wrapped and serialized. It
                // returns null when neither applies or on error.
                var gameStats = SpecificGameInfo.GetGameStatsHandler(game);
                if (gameStats != null)
                {
                    string gameid = GetGameID(game, game);
					GameData? compGameData = gameStats.GetCompData(gameid);
                    if (compGameData != null)
                    {
						retval = JsonConvert.SerializeObject(compGameData);
                    }
				}
                else if ( compGameMetricsList.Exists(x => (x.GameName != null && x.GameName.Contains(game))))
                {
					retval = JsonConvert.SerializeObject(new CompGameMetricsString(compGameMetricsList.Find(x => (x.GameName != null && x.GameName.Contains(game))) ?? new CompGameMetrics()));
				}

			}catch (Exception ex)
            {
				Logger.Log("UIClient.GetCompDataString:Error: " + ex.Message);
				retval = null;
			}
			return retval;
		}

        public static bool GetAIConversation(string ConvoID)
        {
            Conversations mgr = new Conversations();
            string? convoJson = null;

            Conversation? convo = mgr.GetByID(ConvoID);
            // When the id is not found, null data is still sent, so the client always gets an
            // "IAConversation" reply.
            if (convo != null) { convoJson = JsonConvert.SerializeObject(convo); }

            SendCommandToClientAsync("IAConversation", convoJson);
            return true;
        }

        public static bool DeleteAIConversation(string convoID)
        {
            Conversations mgr = new Conversations();
            Conversation? convo = mgr.GetByID(convoID);

            if (convo == null)
            {
                SendCommandToClientAsync("IADeleteConversation", "Conversation '" + convoID + "' not found.");
                return false;
            }

            // The delete uses the stored conversation's own Id rather than the id the client sent.
            // The client gets a text result either way.
            bool success = mgr.Delete(convo.Id);
            SendCommandToClientAsync("IADeleteConversation", success
                ? $"Conversation '{convoID} : {convo.Name}' deleted."
                : "Failed to delete '" + convoID + "'.");

            return success;
        }

        /// <summary>
        /// Renames a conversation. Accepts JSON: { "Id": "...", "NewName": "..." }.
        /// </summary>
        public static bool RenameAIConversation(string data)
        {
            Conversations mgr = new Conversations();
            try
            {
                var req = JsonConvert.DeserializeObject<RenameRequest>(data);
                if (req == null || string.IsNullOrWhiteSpace(req.Id) || string.IsNullOrWhiteSpace(req.NewName))
                {
                    SendCommandToClientAsync("IARenameConversation", "Invalid rename request.");
                    return false;
                }

                // The id is matched without regard to case against the stored list, and the stored
                // Id is passed on to Rename.
                var convo = mgr.ListAll().FirstOrDefault(c => string.Equals(c.Id, req.Id, StringComparison.OrdinalIgnoreCase));
                if (convo == null)
                {
                    SendCommandToClientAsync("IARenameConversation", "Conversation '" + req.Id + "' not found.");
                    return false;
                }

                mgr.Rename(convo.Id, req.NewName);
                // Echo the raw name (no envelope) so the mirror keeps a plain string.
                SendCommandToClientAsync("IARenameConversation", req.NewName);
                return true;
            }
            catch (Exception ex)
            {
                SendCommandToClientAsync("IARenameConversation", "Error: " + ex.Message);
                return false;
            }
        }

        public static string GetLastGamePlayed()
        {
            // Prefers SpecificGameInfo's record, then the last game entry in the stored list, then
            // the placeholder text.
            string lastGame = SpecificGameInfo.GetLastGamePlayed();
            if (!string.IsNullOrEmpty(lastGame))
            {
                return lastGame;
            }
            if (lastappInfoExtendedList.Count > 0)
            {
                AppInfoExtended? lastAppInfo = lastappInfoExtendedList.LastOrDefault(x => x.bIsGame);
                if (lastAppInfo != null)
                {
                    return lastAppInfo.FriendlyName;
                }
            }

            return "No games played";
        }

        public static bool GetAllAIConversations()
        {
            
            Conversations mgr = new Conversations();
            // Only these six fields of each conversation are sent, so the list stays small
            // compared with full conversations.
            var items = mgr.ListAll().Select(c =>
                new { c.Id, c.Name, c.Pinned, c.Description, c.TimeStamp, c.Context }).ToList();
            string jsonSerialized = JsonConvert.SerializeObject(items);
            SendCommandToClientAsync("IAConversationsList", jsonSerialized);
            return true;
        }

        public static bool PinAIConversation(string id)
        {
            try
            {
                Conversations mgr = new Conversations();
                mgr.Pin(id);
                SendCommandToClientAsync("IAPinConversation", "OK");
                return true;
            }
            catch (Exception ex)
            {
                SendCommandToClientAsync("IAPinConversation", "Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Cancels the active LLM request. The data argument is ignored and no reply is sent to the
        /// client.
        /// </summary>
        public static bool CancelAIRequest(string data)
        {
            try
            {
                LLMObject.CancelActiveRequest();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.CancelAIRequest: " + ex.Message);
                return false;
            }
        }

        public static bool UnpinAIConversation(string id)
        {
            try
            {
                Conversations mgr = new Conversations();
                mgr.Unpin(id);
                SendCommandToClientAsync("IAUnpinConversation", "OK");
                return true;
            }
            catch (Exception ex)
            {
                SendCommandToClientAsync("IAUnpinConversation", "Error: " + ex.Message);
                return false;
            }
        }

        public static bool SearchAIConversations(string term)
        {
            Conversations mgr = new Conversations();
            // Each result is reduced to the conversation name and the matching query before
            // sending.
            var results = mgr.SearchAll(term).Select(r => new { r.conversation.Name, r.convoquery }).ToList();
            string jsonSerialized = JsonConvert.SerializeObject(results);
            SendCommandToClientAsync("IASearchConversations", jsonSerialized);

            return true;
        }

        // ********************************************* GME ServiceIDs *********************************************
        public static string GetGameServiceID(string data)
        {
            string retval = "Service Not Found";
            // The value is both sent as "GameServiceID" and returned: the JSON of the found entry,
            // or "Service Not Found".
            GameServiceID? gameServiceID = GameServiceManager.GetGameServiceID(data);
            if(gameServiceID != null)
            {
                Logger.Log("UIClient.GetGameServiceID: Game Service ID for " + gameServiceID.Name + " is " + gameServiceID.ID);
                retval = JsonConvert.SerializeObject(gameServiceID);
            }
            else
            {
                Logger.Log("UIClient.GetGameServiceID: Game Service ID not found for " + data);
            }
            SendCommandToClientAsync("GameServiceID", retval);
            return retval;
        }

        /// <summary>
        /// Stores the user's edited answer back into the persisted conversation.
        /// Returns true when the conversation was found and updated.
        /// </summary>
        public static bool UpdateAIConversationAnswer(string data)
        {
            try
            {
                var req = JsonConvert.DeserializeObject<UpdateAnswerRequest>(data);
                if (req == null || string.IsNullOrWhiteSpace(req.ConversationId)) { Logger.Log("UIClient.UpdateAIConversationAnswer: Invalid request."); return false; }

                Conversations mgr = new Conversations();
                // The client's id is resolved through the manager first, and only the resolved
                // full id is updated. A missing question is passed on as null.
                if (!mgr.TryResolveId(req.ConversationId, out string fullId) || string.IsNullOrWhiteSpace(fullId))
                {
                    Logger.Log("UIClient.UpdateAIConversationAnswer: Conversation not found."); return false;
                }
                bool ok = mgr.UpdateLastAnswer(fullId, req.Answer ?? string.Empty, req.Question);
                if (!ok) { Logger.Log("UIClient.UpdateAIConversationAnswer: Failed to update last answer."); }
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.UpdateAIConversationAnswer: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deserialization target for rename requests. Defaults of "" make missing fields fail the
        /// whitespace checks instead of arriving as null.
        /// </summary>
        private sealed class RenameRequest
        {
            public string Id { get; set; } = string.Empty;
            public string NewName { get; set; } = string.Empty;
        }

        private sealed class UpdateAnswerRequest
        {
            public string ConversationId { get; set; } = string.Empty;
            public string Question { get; set; } = string.Empty;
            public string Answer { get; set; } = string.Empty;
        }

        public static bool GetPromptTopics()
        {
            try
            {
                // On any failure the client still receives "[]", so its list request never goes
                // unanswered.
                var topics = PromptCatalog.GetAll();
                string jsonSerialized = JsonConvert.SerializeObject(topics, Formatting.Indented);
                SendCommandToClientAsync("PromptTopics", jsonSerialized);

                Logger.Log("UIClient.GetPromptTopics: Sent " + topics.Count + " topics to client.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.GetPromptTopics: " + ex.Message);
                SendCommandToClientAsync("PromptTopics", "[]");
                return false;
            }
        }

        public static bool GetPrompts(string data)
        {
            try
            {
                // Surrounding quotes are trimmed, because a bare JSON string can arrive as the
                // data: "\"Tips\"" becomes Tips.
                string topic = (data?.Trim('\"') ?? "");
                if (string.IsNullOrWhiteSpace(topic))
                {
                    Logger.Log("UIClient.GetPrompts: No topic specified.");
                    SendCommandToClientAsync("Prompts", "[]");
                    return false;
                }

                var entries = PromptCatalog.GetTopic(topic);
                string jsonSerialized = JsonConvert.SerializeObject(entries, Formatting.Indented);
                SendCommandToClientAsync("Prompts", jsonSerialized);

                Logger.Log("UIClient.GetPrompts: Sent prompts for topic " + topic);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.GetPrompts: " + ex.Message);
                SendCommandToClientAsync("Prompts", "[]");
                return false;
            }
        }

        public static bool ExecutePrompt(string data)
        {
            try
            {
                GameAnalysisRequestClient request = new GameAnalysisRequestClient();
                // Any prompt with a non-empty Command is executed. Both branches below fill the
                // request the same way and ask for analysis with the data included.
                PromptEntry? prompt = JsonConvert.DeserializeObject<PromptEntry>(data);
                if (prompt == null || string.IsNullOrWhiteSpace(prompt.Command))
                {
                    SendCommandToClientAsync("PromptExecutionResult", "Invalid prompt.");
                    return false;
                }

                Logger.Log($"UIClient.ExecutePrompt: Executing {prompt.Title} ({prompt.Command}) with ID: {prompt.Id}, Context: {prompt.Context}");
                if (prompt.Command.ToLower() == "aiquery")
                {
                    request.Id = prompt.Id;
                    request.Name = prompt.Title;
                    request.Query = prompt.Prompt;
                    request.Context = prompt.Context;
                    request.Source = prompt.Game;
                    GetAIAnalysisAsync(JsonConvert.SerializeObject(request), true);
                }
                else
                {
                    request.Id = prompt.Id;
                    request.Name = prompt.Title;
                    request.Query = prompt.Prompt;
                    request.Context = prompt.Context;
                    request.Source = prompt.Game;
                    GetAIAnalysisAsync(JsonConvert.SerializeObject(request), true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.ExecutePrompt: " + ex.Message);
                SendCommandToClientAsync("PromptExecutionResult", ex.Message);
                return false;
            }
        }

        public static bool AddPromptTopic(string data)
        {
            try
            {
                string topic = (data?.Trim('\"') ?? "");
                if (string.IsNullOrWhiteSpace(topic))
                {
                    SendCommandToClientAsync("PromptTopicAdded", "Invalid topic name.");
                    return false;
                }

                // A topic that already exists returns false but still sends an "already exists"
                // message, so the client always hears back.
                bool added = PromptCatalog.CreateTopic(topic);
                string result = added ? "Topic '" + topic + "' added." : "Topic '" + topic + "' already exists.";
                SendCommandToClientAsync("PromptTopicAdded", result);

                Logger.Log("UIClient.AddPromptTopic: " + result);
                return added;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.AddPromptTopic: " + ex.Message);
                SendCommandToClientAsync("PromptTopicAdded", ex.Message);
                return false;
            }
        }

        public static bool DeletePromptTopic(string data)
        {
            try
            {
                string topic = (data?.Trim('\"') ?? "");
                if (string.IsNullOrWhiteSpace(topic))
                {
                    SendCommandToClientAsync("PromptTopicDeleted", "Invalid topic name.");
                    return false;
                }

                bool deleted = PromptCatalog.DeleteTopic(topic);
                string result = deleted ? "Topic '" + topic + "' deleted." : "Topic '" + topic + "' not found.";
                SendCommandToClientAsync("PromptTopicDeleted", result);

                Logger.Log("UIClient.DeletePromptTopic: " + result);
                return deleted;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.DeletePromptTopic: " + ex.Message);
                SendCommandToClientAsync("PromptTopicDeleted", ex.Message);
                return false;
            }
        }

        public static bool AddPrompt(string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data)) { SendCommandToClientAsync("PromptAdded", "Invalid data."); return false; }
                // Tolerate both wire shapes: flat fields (Topic/Title/Command/Prompt/Context/LocalID)
                // and the {Topic, Entry:{Title, Command, Prompt, Context}} shape.
                JObject root = JObject.Parse(data);
                // Topic is always read from the top level, whichever shape the entry uses.
                string topic = root.Value<string>("Topic")?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(topic)) { SendCommandToClientAsync("PromptAdded", "Topic is required."); return false; }

                PromptEntry? entry;
                var existing = root["Entry"];
                // A non-null Entry object wins over any flat fields sent alongside it.
                if (existing != null && existing.Type != JTokenType.Null)
                {
                    entry = existing.ToObject<PromptEntry>();
                }
                else
                {
                    entry = new PromptEntry
                    {
                        Title = root.Value<string>("Title") ?? string.Empty,
                        Command = root.Value<string>("Command") ?? string.Empty,
                        Prompt = root.Value<string>("Prompt") ?? string.Empty,
                        Context = root.Value<string>("Context") ?? string.Empty,
                        LocalID = root.Value<string>("LocalID") ?? string.Empty
                    };
                }
                if (entry == null || string.IsNullOrWhiteSpace(entry.Title)) { SendCommandToClientAsync("PromptAdded", "Title is required."); return false; }

                // Null fields become empty strings before saving. A null result from the catalog
                // means the add failed.
                var saved = PromptCatalog.AddPrompt(topic, entry.Title, entry.Command ?? string.Empty, entry.Prompt ?? string.Empty, entry.Context ?? string.Empty, entry.LocalID ?? string.Empty);
                if (saved == null)
                {
                    SendCommandToClientAsync("PromptAdded", $"Failed to add '{entry.Title}' to '{topic}'.");
                    return false;
                }

                // Return the new id so the overlay mirror can add the entry optimistically.
                string jsonSerialized = JsonConvert.SerializeObject(new { Topic = topic, Entry = saved }, Formatting.Indented);
                SendCommandToClientAsync("PromptAdded", jsonSerialized);
                Logger.Log($"UIClient.AddPrompt: Added '{saved.Title}' to '{topic}' (Id={saved.Id}).");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"UIClient.AddPrompt: " + ex.Message);
                SendCommandToClientAsync("PromptAdded", "Error: " + ex.Message);
                return false;
            }
        }

        public static bool EditPrompt(string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data)) { SendCommandToClientAsync("PromptEdited", "Invalid edit request (no data)."); return false; }

                // JObject to tolerate both the {Id, Entry:{...}} wire shape and the flat
                // shape {Id, Title, Command, Prompt, Context, LocalID, Topic?}. Optional Topic lets
                // the SPA reassign the prompt to a different topic as part of the same edit.
                JObject root = JObject.Parse(data);
                // The id comes from the top level or, failing that, from Entry.Id. The key lookups
                // are case-sensitive.
                string id = root.Value<string>("Id") ?? (string?)(root.SelectToken("Entry.Id"))?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(id)) { SendCommandToClientAsync("PromptEdited", "Invalid edit request (missing Id)."); return false; }

                // A top-level key wins whenever it is present, even with a null value. Otherwise
                // the Entry field is used, and a field absent from both is passed as null.
                string? title = root.ContainsKey("Title") ? root.Value<string>("Title") : (string?)(root.SelectToken("Entry.Title"))?.ToString();
                string? command = root.ContainsKey("Command") ? root.Value<string>("Command") : (string?)(root.SelectToken("Entry.Command"))?.ToString();
                string? promptText = root.ContainsKey("Prompt") ? root.Value<string>("Prompt") : (string?)(root.SelectToken("Entry.Prompt"))?.ToString();
                string? context = root.ContainsKey("Context") ? root.Value<string>("Context") : (string?)(root.SelectToken("Entry.Context"))?.ToString();
                string? localId = root.ContainsKey("LocalID") ? root.Value<string>("LocalID") : (string?)(root.SelectToken("Entry.LocalID"))?.ToString();
                // Topic is only applied when explicitly present and non-empty; missing/empty = leave topic unchanged.
                string? topic = root.ContainsKey("Topic") ? root.Value<string>("Topic") : (string?)(root.SelectToken("Entry.Topic"))?.ToString();

                if (!PromptCatalog.EditPrompt(id, title, command, promptText, context, localId, string.IsNullOrWhiteSpace(topic) ? null : topic))
                { SendCommandToClientAsync("PromptEdited", "Prompt not found."); return false; }

                // Return the full updated entry AND its topic so the overlay can replace
                // this one card in place.
                var topics = PromptCatalog.GetAll();
                // After the edit, all topics are scanned for the entry by id, ignoring case, to
                // find which topic now owns it.
                PromptEntry? updated = null;
                string ownerTopic = "";
                for (int t = 0; t < topics.Count; t++)
                {
                    var tp = topics[t];
                    if (tp?.Prompts == null) { continue; }
                    for (int p = 0; p < tp.Prompts.Count; p++)
                    {
                        var e = tp.Prompts[p];
                        if (e != null && string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))
                        {
                            updated = e;
                            ownerTopic = tp.Name ?? "";
                            break;
                        }
                    }
                    if (updated != null) { break; }
                }
                // If the edited entry cannot be found again, a plain text acknowledgement is sent
                // and the method still returns true.
                if (updated == null) { SendCommandToClientAsync("PromptEdited", "Prompt updated."); return true; }

                string jsonSerialized = JsonConvert.SerializeObject(new { Topic = ownerTopic, Entry = updated }, Formatting.Indented);
                SendCommandToClientAsync("PromptEdited", jsonSerialized);
                return true;
            }
            catch (Exception ex)
            {
                SendCommandToClientAsync("PromptEdited", "Error: " + ex.Message);
                return false;
            }
        }

        public static bool DeletePrompt(string data)
        {
            try
            {
                // Prompts are deleted by topic and title, not by id. Both fields must be
                // non-blank.
                var req = JsonConvert.DeserializeObject<DeletePromptRequest>(data);
                if (req == null || string.IsNullOrWhiteSpace(req.Topic) || string.IsNullOrWhiteSpace(req.Title))
                {
                    SendCommandToClientAsync("PromptDeleted", "Invalid data.");
                    return false;
                }

                bool deleted = PromptCatalog.DeletePromptByTitle(req.Topic, req.Title);
                string result = deleted ? $"Prompt '{req.Title}' deleted from topic '{req.Topic}'." : $"Prompt '{req.Title}' not found in topic '{req.Topic}'.";
                SendCommandToClientAsync("PromptDeleted", result);

                Logger.Log($"UIClient.DeletePrompt: " + result);
                return deleted;
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.DeletePrompt: " + ex.Message);
                SendCommandToClientAsync("PromptDeleted", ex.Message);
                return false;
            }
        }

        private sealed class DeletePromptRequest
        {
            public string Topic { get; set; } = "";
            public string Title { get; set; } = "";
        }

        public static bool SetGameServiceID(string data)
        {
            return GameServiceManager.SetGameServiceID(data);
        }

        public static bool SendComment(string command, string data)
        {
            Logger.Log("Send Comment ");
            // The client is told "Success" regardless of what the service did with the comment.
            SendServiceRequest(command, data);
            SendCommandToClientAsync("CommentSent", "Success");
            return true;
        }

        public static bool UIEvent(string command, string data)
        {
            SendServiceRequest(command,data);
            return true;
        }

        // Account APIs

        public static string CreateUser(string command, string data)
        {
			var (success, message) = SendServiceRequestWithResponse(command, data);

            SendStructuredCommandToCLient("CreateUserResponse", success, message);
			return message;
		}

        public static string UpdateUser(string data)
        {
            bool success;
            string message;
            UserAccount? clientUserAccount = JsonConvert.DeserializeObject<UserAccount>(data);
            if(clientUserAccount == null) return "Error: UserAccount is null";

            // The stored account's token and name overwrite the client's values, so the client
            // cannot supply its own token.
            UserAccount? serviceUserAccount = UserAccount.GetUserAccount();
			if(serviceUserAccount != null)
            {
                clientUserAccount.Token = serviceUserAccount.Token ?? "";
                clientUserAccount.Name = serviceUserAccount.Name ?? "";
            }
            // Token is null only when no account is stored and the client sent none. An empty
            // stored token becomes "" here and passes this check.
            if(clientUserAccount.Token == null) { return "Error: User is not logged in"; }

            if (String.IsNullOrEmpty(clientUserAccount.Name) && serviceUserAccount != null)
            {
                clientUserAccount.Name = serviceUserAccount.Name;
            }

            data = JsonConvert.SerializeObject(clientUserAccount);
            (success, message) = SendServiceRequestWithResponse("updateuser", data);
            // On success the stored account takes every non-empty field the client sent, while Id
            // and FollowPrivacy are copied even when empty. On failure the message gets a "Login
            // Failed: " prefix.
            if(success)
            {
                UserAccount? userAccount = UserAccount.GetUserAccount();
                if (userAccount != null)
                {
                    if (!String.IsNullOrEmpty(clientUserAccount.Email)){userAccount.Email = clientUserAccount.Email;}
                    if (!String.IsNullOrEmpty(clientUserAccount.ProfilePicture)) { userAccount.ProfilePicture = clientUserAccount.ProfilePicture; }
                    if (!String.IsNullOrEmpty(clientUserAccount.Name)) { userAccount.Name = clientUserAccount.Name; }
                    if (!String.IsNullOrEmpty(clientUserAccount.Token)) { userAccount.Token = clientUserAccount.Token; }
                    userAccount.Id = clientUserAccount.Id;
                    userAccount.FollowPrivacy = clientUserAccount.FollowPrivacy;
                    userAccount.SaveUserAccount();
                }
            }
            else { message = "Login Failed: " + message; }
            SendStructuredCommandToCLient("UpdateUserResponse", success, message);
            return message;
        }

        public static string GetReferralLink()
        {
            var (success, message) = SendServiceRequestWithResponse("getreferrallink", null);

            SendStructuredCommandToCLient("ReferralLink", success, message);
            return message;
        }

        public static string LoginUser(string command, string data = null)
        {
            // With no data, the stored account is sent as the login request.
            if (string.IsNullOrEmpty(data))
            {
                data = JsonConvert.SerializeObject(UserAccount.GetUserAccount());
            }
            var (success, message) = SendServiceRequestWithResponse(command, data);
            if (success)
            {
                // On success, the service's message is parsed as the updated account. Its fields
                // are copied onto the request's account, which is then saved, and the reply text
                // becomes a greeting with the name.
                UserAccount? thisUserAccount = JsonConvert.DeserializeObject<UserAccount>(data);
                UserAccount? newUserAccount = JsonConvert.DeserializeObject<UserAccount>(message);
                if (thisUserAccount != null && newUserAccount != null)
                {
                    thisUserAccount.Email = newUserAccount.Email;
                    thisUserAccount.ProfilePicture = newUserAccount.ProfilePicture;
                    thisUserAccount.Token = newUserAccount.Token;
                    thisUserAccount.Name = newUserAccount.Name;
                    thisUserAccount.Id = newUserAccount.Id;
                    thisUserAccount.FollowPrivacy = newUserAccount.FollowPrivacy;
                    thisUserAccount.SaveUserAccount();
                    message = "Logged in as " + thisUserAccount.Name + ".";
                }
            }
            else { message = "Login Failed: " + message; }
            SendStructuredCommandToCLient("LoginUserResponse", success, message);
            return message;

        }

        public static string LogoutUser(string data)
        {
			bool success = true;
			string message = "Goodbye";
            // Logout only clears the stored token and saves. No service request is made, and
            // success is always reported.
            UserAccount thisUserAccount = UserAccount.GetUserAccount() ?? new UserAccount();
			thisUserAccount.Token = null;
			thisUserAccount.SaveUserAccount();

			SendStructuredCommandToCLient("LogoutUserResponse", success, message);

			return "success";
        }

		public static string ChangePassword(string data)
		{
			if (string.IsNullOrEmpty(data))
			{
				data = JsonConvert.SerializeObject(UserAccount.GetUserAccount());
			}
			var (success, message) = SendServiceRequestWithResponse("changepassword", data);
            SendStructuredCommandToCLient("ChangePasswordResponse", success, message);
         
			return message;
		}
        public static string UploadAIRating(string data)
        {
            return LLMObject.UploadAIRating(CurrentGame, data);
        }

        public static bool GetUser()
        {
            // If no account is stored, the JSON text "null" is sent.
            string jsonSerialized = JsonConvert.SerializeObject(UserAccount.GetUserAccount());
            SendCommandToClientAsync("UserInfo", jsonSerialized);
            return true;
        }

        public static bool UISetCurrentGame(string game)
        {
            Logger.Log("UISetCurrentGame:  Updating Game to " + game  + " From " + CurrentGame);
            // Unlike SetCurrentGame, no "setCurrentGame" message is sent back, since the client
            // made the choice. Metrics are rebuilt whether or not the name changed.
            if(CurrentGame != game)
            {
                CurrentGame = game;
                UpdateGameMetrics();
                return true;
            } else {UpdateGameMetrics();} //incase the game is set to the same but we still need to update the metrics
            return false;
        }

        public static string GetCurrentGame()
        {
            return CurrentGame;
        }

        public static string GetActivePage()
        {
            return ActivePage;
        }

        // Async version for UI client messages
        public static async Task<bool> SendClientMessageAsync(string message, bool bUpdateSocket = true)
        {
            if (Server == null)
            {
                return false;
            }
            // Sends the message text as given, without the UIMessage envelope that
            // SendCommandToClientAsync adds.
            return await Server.SendMessageToClientAsync(message, bUpdateSocket);
        }

        public static bool SendStructuredCommandToCLient(string command, bool bSuccessful, string message)
        {
            bool bRetval = true;
            ClientResponse clientResponse = new ClientResponse();

            clientResponse.successful = bSuccessful;
            clientResponse.message = message;
            
            string jsonSerialized = JsonConvert.SerializeObject(clientResponse);
            // The send is not awaited, and true is returned whatever its outcome.
            _ = SendCommandToClientAsync(command, jsonSerialized);
            return bRetval;
        }

        // Async version for UI commands
        public static async Task<bool> SendCommandToClientAsync(string command, string message, bool bUpdateSocket = true)
        {
            if (Server == null) 
            {
                Logger.Log("SendCommandToClientAsync: Skipping reply for command " + command + " because server is null.");
                return false;
            }

            // The overlay can momentarily hold exactly one of the two sockets (request-only during startup and
            // reconnects). Fall back to whichever socket is actually connected and, if neither is, say so.
            bool updateConnected = Server.IsClientConnected(true);
            // Both sockets are checked so the reply can move to the other one. For example, a
            // command meant for the update socket goes out on the request socket when only that
            // one is connected.
            bool requestConnected = Server.IsClientConnected(false);
            string socketName = bUpdateSocket ? "update" : "request";
            Logger.Log("ResponseAttempt: command=" + command + " socket=" + socketName + " updateConnected=" + updateConnected + " requestConnected=" + requestConnected + " payloadLength=" + (message == null ? 0 : message.Length));
            if (bUpdateSocket && !updateConnected)
            {
                if (requestConnected)
                {
                    Logger.Log("ResponseFallback: command=" + command + " from=update to=request");
                    bUpdateSocket = false;
                    socketName = "request";
                }
                else
                {
                    Logger.Log("ResponseDropped: command=" + command + " reason=neither socket connected");
                    return false;
                }
            }
            else if (!bUpdateSocket && !requestConnected)
            {
                if (updateConnected)
                {
                    Logger.Log("ResponseFallback: command=" + command + " from=request to=update");
                    bUpdateSocket = true;
                    socketName = "update";
                }
                else
                {
                    Logger.Log("ResponseDropped: command=" + command + " reason=neither socket connected");
                    return false;
                }
            }
            Logger.Log("Sending command " + command);
            UIMessage uiMessage = new UIMessage();
            uiMessage.CommandType = command;
            uiMessage.Data = message;
            // Data holds text that is already JSON, so it travels inside the envelope as an
            // escaped string and the client must parse it a second time.
            string jsonSerialized = JsonConvert.SerializeObject(uiMessage);
            bool bSent = await Server.SendMessageToClientAsync(jsonSerialized, bUpdateSocket);
            Logger.Log("ResponseResult: command=" + command + " socket=" + socketName + " sent=" + bSent);
            return bSent;
        }
        public static bool IsClientConnected()
        {
			// Only the update socket counts here. A client that holds only the request socket is
			// treated as not connected by every caller of this method.
			if (Server == null || Server.IsClientConnected(bUpdateSocket: true) == false)
			{
               return false;//not an error just means nothing to do
			}
            return true;
		}
    }

}
