/*
 * AudioDetection keeps snapshots of the process IDs found in audio sessions on active capture
 * (microphone) and render (speaker) endpoints, read through NAudio's Core Audio wrapper. It also
 * judges whether a process is a voice app from a keyword list. The constructor loads the list or
 * falls back to a built-in one, then takes a first microphone snapshot. UpdateDetectionList
 * refreshes both snapshots. IsAudioActive and IsSpeakerActive only search the last snapshot, so
 * they see nothing newer than the last refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;


namespace Belnenex
{
    class AudioDetection
    {
        /// <summary>
        /// Passed to ReadList.GetList; when that call returns false, the built-in keyword list is
        /// used instead.
        /// </summary>
        string filename = "VoiceApps.json";
        /// <summary>
        /// Static, so every constructed instance replaces the list for all instances.
        /// </summary>
        static List<string>? KnownVoiceApps;

        /// <summary>
        /// Both lists are cleared at the start of their enumeration and then refilled. A PID with
        /// sessions on several devices may appear more than once.
        /// </summary>
        private List<uint> activePIDs = new List<uint>();
        private List<uint> activeSpeakerPIDs = new List<uint>();

        public AudioDetection()
        {
            if (!ReadList.GetList(filename, out var loaded))
            {

                KnownVoiceApps = new List<string>
            {
                "discord", "teamspeak", "skype", "zoom", "slack",
                "webex", "gotomeeting", "google meet", "ms-teams",
                "bluejeans", "ringcentral", "vonage", "8x8", "dialpad",
                "nextiva", "ooma", "grasshopper", "jive"
            };
            }
            else
            {
                KnownVoiceApps = loaded;
            }

            // Only the microphone snapshot is taken here, so IsSpeakerActive returns false until
            // UpdateDetectionList has run.
            EnumerateMicrophoneSessions();
        }

        public bool UpdateDetectionList()
        {
            EnumerateSpeakerSessions();
            // The speaker result is thrown away; the return value reports only whether any
            // microphone PID was found.
            return EnumerateMicrophoneSessions();
        }


        /// <summary>
        /// The process name is lowercased and must equal a list entry exactly. The friendly name
        /// matches either exactly or by containing an entry, compared in lowercase. For example,
        /// "Discord Voice" contains "discord" and so matches. A null processName throws inside the
        /// try, is logged, and yields false.
        /// </summary>
        public bool IsVoiceApp(string processName, string friendlyName)
        {
            bool isVoiceApp = false;

            try
            {


                if (KnownVoiceApps == null)
                {
                    Logger.Log("AudioDetection.IsVoiceApp: KnownVoiceApps is null");
                    return false;
                }

                // Check against known voice app keywords

                if (KnownVoiceApps.Contains(processName.ToLower()))
                {
                    isVoiceApp = true;
                }
                else if (friendlyName is not null && friendlyName.Length > 0)
                {
                    var friendlyNameLower = friendlyName.ToLower();

                    if (KnownVoiceApps.Contains(friendlyNameLower))
                    {
                        isVoiceApp = true;
                    }

                    foreach (var voiceApp in KnownVoiceApps)
                    {
                        if (friendlyNameLower.Contains(voiceApp.ToLower()))
                        {
                            isVoiceApp = true;
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log("AudioDetection.IsVoiceApp:Error: " + ex.Message);
            }
            return isVoiceApp;

        }

        public bool IsAudioActive(int pid)
        {
            bool isActive = false;
            try
            {
                // Only the cached microphone snapshot is searched; no audio device is queried
                // here.
                if (activePIDs.Contains((uint)pid)) { isActive = true; }
            }
            catch (Exception ex)
            {
                Logger.Log("AudioDetection.IsAudioActive:Error: " + ex.Message);
            }
            return isActive;
        }

        public bool IsSpeakerActive(int pid)
        {
            bool isActive = false;
            try
            {
                if (activeSpeakerPIDs.Contains((uint)pid)) { isActive = true; }
            }
            catch (Exception ex)
            {
                Logger.Log("AudioDetection.IsAudioActive:Error: " + ex.Message);
            }
            return isActive;
        }


        /// <summary>
        /// Walks each active capture endpoint and its sessions, collecting the process ID of every
        /// session that passes the state test. Returns true once at least one PID was added.
        /// </summary>
        private bool EnumerateMicrophoneSessions()
        {
            bool activeMicrophone = false;
            try
            {
                activePIDs.Clear();
                using (var enumerator = new MMDeviceEnumerator())
                {
                    // Get microphone capture devices
                    foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        Logger.Log("Microphone Device Name: " + device.FriendlyName);
                        var sessions = device.AudioSessionManager.Sessions;
                        Logger.Log($"- Total sessions: {sessions.Count}");

                        for (int i = 0; i < sessions.Count; i++)
                        {
                            var session = sessions[i];
                            if (session.State.ToString().Equals("Active", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // A COMException while reading the process ID skips just that
                                    // session, silently, without setting the flag.
                                    var processId = session.GetProcessID;
                                    activePIDs.Add(processId);
                                    activeMicrophone = true;
                                }
                                catch (COMException)
                                {
                                }
                            }
                        }
                        // Each endpoint is disposed after its sessions are read; the enumerator is
                        // released by the using block.
                        device.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure ends the walk early. The PIDs gathered so far stay in
                // activePIDs, and the flag keeps its value up to that point.
                Logger.Log("EnumerateMicrophoneSessions Error: " + ex.Message);
            }
            return activeMicrophone;
        }
        private bool EnumerateSpeakerSessions()
        {

            bool activeSpeaker = false;

            try
            {
                Logger.Log("Inside Enumerate Speakers");
                // The speaker walk mirrors the microphone one but fills activeSpeakerPIDs and logs
                // each PID it adds.
                activeSpeakerPIDs.Clear();
                using (var enumerator = new MMDeviceEnumerator())
                {
                    // Get speaker render devices

                    foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        var sessions = device.AudioSessionManager.Sessions;



                        for (int i = 0; i < sessions.Count; i++)
                        {
                            var session = sessions[i];


                            if (session.State.ToString().Equals("Active", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    var processId = session.GetProcessID;
                                    Logger.Log("adding pid " + processId);
                                    activeSpeakerPIDs.Add(processId);
                                    activeSpeaker = true;
                                }
                                catch (COMException)
                                {
                                }
                            }
                        }

                        device.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("EnumerateSpeakerSessions Error: " + ex.Message);
            }
            return activeSpeaker;
        }
    }
}
