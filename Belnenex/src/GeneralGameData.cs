using System.Collections.Generic;

namespace Belnenex
{
    /// <summary>
    /// The "All Games" handler: the dashboard's summary across every game, one row per supported
    /// game with its last match and its number of matches in the last 90 days.
    /// </summary>
    internal class GeneralGameData : SpecificGameInfo
    {
        public GeneralGameData() : base("All Games", "")
        {
        }

        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            rowstringlist = new List<string>[25];
            rowstringlist[0] = new List<string> { " ", S("Hdr_LastMatch"), "Matches" };
            int row = 1;
            foreach (string game in SupportedGames)
            {
                List<IMatchStats> matches = GetRecentMatchesForGame(game, 90, false);
                if (matches.Count > 0)
                    rowstringlist[row++] = new List<string> { game, matches[0].TimeStamp.ToString(matchDateTime), matches.Count.ToString() };
            }
            if (row == 1)
                rowstringlist[1] = new List<string> { " ", " ", S("Hdr_NoMatchesFound") };
            return rowstringlist;
        }

        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            return GetMatchData(appinfoextendedlist);
        }
    }
}
