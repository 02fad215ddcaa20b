/*
 * Holds one beta feedback entry: version, rating, type, comment text, email and a log file
 * reference. The constructor sets these strings to empty, Id and Rating to zero and Guid to a run
 * of zeros, while TimeStamp stays null.
 */
using System;

namespace Belnenex
{
    public class BetaComment
    {
        public int Id { get; set; }
        public string? Guid { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string? Version { get; set; }
        public int Rating { get; set; }
        public string? Type { get; set; }
        public string? Comment { get; set; }
        public string? Email { get; set; }
        public string? LogFile { get; set; }
        public BetaComment()
        {
            Id = 0;
            Type = "";
            Rating = 0;
            Version = "";
            Comment = "";
            Email = "";
            LogFile = "";
            Guid = "00000000000000000000";
        }
    }
}
