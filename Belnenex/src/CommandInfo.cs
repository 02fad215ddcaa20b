/*
 * Holds a request and its data as strings. The constructor sets both to empty and gives Guid a
 * fixed default string.
 */
using System.Net.Http;

namespace Belnenex
{
    public class CommandInfo
    {
        public string Guid { get; set; }
        public string Request { get; set; }
        public string Data { get; set; }

        public CommandInfo()
        {
            this.Request = "";
            this.Data = "";
            this.Guid = "00000000000000000000";
        }

    }
}
