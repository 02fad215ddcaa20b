using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Belnenex
{
    /// <summary>
    /// One game record: a live game event kept until its game's handler reads it, or a match
    /// record sent to or received from the cloud. Events are stored one JSON line per event in
    /// &lt;gameid&gt;.json in the data folder, which IMatchStats.NewGameData looks for.
    /// </summary>
    public class GameData
    {
        public string GameID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string RecordType { get; set; }
        public string JSONString { get; set; }

        private static string StoreFile(string gameID)
        {
            return ProcessUtils.GetFullyQualifiedFileName(gameID + ".json", true);
        }

        /// <summary>
        /// Adds an event to its game's store. The request is a GameData record; a missing time
        /// stamp becomes now. Returns false when the request holds no game id or no event, or a
        /// game the supported-games catalog does not list.
        /// </summary>
        public static bool StoreGameData(string request)
        {
            GameData gameData = JsonConvert.DeserializeObject<GameData>(request);
            if (gameData == null || string.IsNullOrWhiteSpace(gameData.GameID) || string.IsNullOrEmpty(gameData.JSONString)
                || gameData.GameID.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Logger.Log("StoreGameData: no game id or event in " + request);
                return false;
            }
            if (!new SupportedGame().ReadSupportedGames().Exists(x => x.gameid == gameData.GameID))
            {
                Logger.Log("StoreGameData: unknown game " + gameData.GameID);
                return false;
            }
            // A malformed event throws here and is logged by the caller instead of being stored.
            Newtonsoft.Json.Linq.JToken.Parse(gameData.JSONString);
            if (gameData.TimeStamp == DateTime.MinValue)
                gameData.TimeStamp = DateTime.Now;
            if (string.IsNullOrEmpty(gameData.RecordType))
                gameData.RecordType = "GameEvent";

            string path = StoreFile(gameData.GameID);
            lock (CodeLocks.GetFileLock(path))
            {
                AppFile.AppendAllText(path, JsonConvert.SerializeObject(gameData) + Environment.NewLine);
            }
            return true;
        }

        /// <summary>
        /// Returns the stored events of a game in the order they came and removes them.
        /// </summary>
        public List<GameData> ReadGameDataDestructive(string gameID)
        {
            var list = new List<GameData>();
            string path = StoreFile(gameID);
            lock (CodeLocks.GetFileLock(path))
            {
                if (!File.Exists(path))
                    return list;
                foreach (string line in AppFile.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    try
                    {
                        var gameData = JsonConvert.DeserializeObject<GameData>(line);
                        if (gameData != null)
                            list.Add(gameData);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("ReadGameDataDestructive: skipped a bad record: " + ex.Message);
                    }
                }
                File.Delete(path);
            }
            return list;
        }
    }
}
