using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Belnenex
{
    /// <summary>
    /// One entry of the supported-games catalog SupportedGames.json, in the form the UI's game
    /// list uses.
    /// </summary>
    public class SupportedGame
    {
        public const string CatalogFile = "SupportedGames.json";

        public string value { get; set; }
        public string label { get; set; }
        public string gameid { get; set; }
        public string supported { get; set; }
        public List<string> features { get; set; }
        public string windowclass { get; set; }
        public bool overwolfgame { get; set; }

        /// <summary>
        /// The catalog in the data folder when one was written there, else the one installed
        /// with the program; an empty list when neither can be read.
        /// </summary>
        public List<SupportedGame> ReadSupportedGames()
        {
            try
            {
                string path = ProcessUtils.GetFullyQualifiedFileName(CatalogFile, true);
                if (!File.Exists(path))
                    path = ProcessUtils.GetFullyQualifiedFileName(CatalogFile, false);
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<List<SupportedGame>>(AppFile.ReadAllText(path)) ?? new List<SupportedGame>();
                Logger.Log("ReadSupportedGames: file not found: " + path);
            }
            catch (Exception ex)
            {
                Logger.Log("ReadSupportedGames Error: " + ex.Message);
            }
            return new List<SupportedGame>();
        }

        /// <summary>
        /// Adds this game to the catalog in the data folder, replacing an entry with the same id.
        /// </summary>
        public void WriteSupportedGame()
        {
            try
            {
                List<SupportedGame> games = ReadSupportedGames();
                games.RemoveAll(x => x.gameid == gameid);
                games.Add(this);
                AppFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName(CatalogFile, true), JsonConvert.SerializeObject(games, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("WriteSupportedGame Error: " + ex.Message);
            }
        }
    }
}
