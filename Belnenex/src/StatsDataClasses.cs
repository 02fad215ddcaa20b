/*
 * Plain data holders: MatchStats pairs a name with arrays of string lists for rows and awards, and
 * ClientResponse carries a success flag and message.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using static Belnenex.SpecificGameInfo;


namespace Belnenex
{
    internal class MatchStats
    {
        public string name { get; set; }
        public List<string>[] strings { get; set; }
        public List<string>[] awards { get; set; }

    }
    internal class ClientResponse
    {
        public bool successful { get; set; }
        public string message { get; set; }

    }
}
