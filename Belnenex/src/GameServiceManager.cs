using System;
using System.IO;
using System.Text.Json.Nodes;
using Newtonsoft.Json;

namespace Belnenex
{
    internal class GameServiceManager
    {
        // This is a service that returns the unique ID for each game
        // The game service ID is a unique identifier that is used to track game sessions.
        // Unlike the game ID, because multiple games can run the same executable, the service ID is unique for each game.
        // It can be extracted from the launcher file, or the launch path of the running executable depending on the game and platform.

        static private System.Collections.Generic.List<GameServiceID> GameServiceIDList;

        const string Filename = "GameServiceID.json";
        /// <summary>
        /// Reloads from disk only while the cached list is null or empty. A file that deserializes
        /// to null becomes an empty list, which is then retried on the next call.
        /// </summary>
        private static void LoadGameServiceIDs()
        {
            if (GameServiceIDList == null || GameServiceIDList.Count == 0)
            {
                string FullPathName = ProcessUtils.GetFullyQualifiedFileName(Filename, true);
                if (System.IO.File.Exists(FullPathName))
                {
                    GameServiceIDList = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<GameServiceID>>(AppFile.ReadAllText(FullPathName)) ?? new System.Collections.Generic.List<GameServiceID>();
                }
                else
                {
                    GameServiceIDList = new System.Collections.Generic.List<GameServiceID>();
                }
            }
        }

        public static bool SetGameServiceID(string jsonData)
        {
            bool result = true;

            try
            {
                LoadGameServiceIDs();

                GameServiceID? data = Newtonsoft.Json.JsonConvert.DeserializeObject<GameServiceID>(jsonData);

                if (data == null)
                {
                    Console.WriteLine("Invalid GameServiceID data provided.");
                    return false;
                }

                // Matches by Name with ordinal, case-sensitive string equality. An existing entry
                // gets its ID replaced and a new Name is appended, so Names stay unique.
                GameServiceID? gameServiceID = GameServiceIDList?.Find(g => g.Name == data.Name);

                if (gameServiceID != null && data != null)
                    gameServiceID.ID = data.ID;
                else
                    if (data != null)
                        GameServiceIDList?.Add(data);

                // The whole list is rewritten on every set, with no file lock and no guard against
                // concurrent callers on the static list.
                AppFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName(Filename, true), Newtonsoft.Json.JsonConvert.SerializeObject(GameServiceIDList, Newtonsoft.Json.Formatting.Indented));
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error saving GameServiceID: " + ex.Message);
                result = false;
            }

            return result;
        }

        public static GameServiceID? GetGameServiceID(string jsonData)
        {
            LoadGameServiceIDs();

            // Only the Name of the query object is used for lookup. Invalid JSON throws here,
            // since this method has no catch.
            GameServiceID? queryData = Newtonsoft.Json.JsonConvert.DeserializeObject<GameServiceID>(jsonData);

            if (queryData == null)
            {
                Console.WriteLine("Invalid GameServiceID data provided.");
                return null;
            }

            return GameServiceIDList?.Find(g => g.Name == queryData.Name);
        }

        public static GameServiceID? GetServiceID(string name)
        {
            LoadGameServiceIDs();

            if (GameServiceIDList == null)
                return null;

            return GameServiceIDList.Find(g => g.Name == name);
        }
    }
}
