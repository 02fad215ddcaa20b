/*
 * Carries a file's version, name and a BinaryFile string. The constructor starts every string at
 * empty and Id at zero.
 */
using System;

namespace Belnenex
{
    public class FilesystemInfo
    {
        public int Id { get; set; }
        public string? Version { get; set; }
        public string? Filename { get; set; }
        public string? BinaryFile { get; set; }
        public FilesystemInfo()
        {
            Id = 0;
            Version = "";
            Filename = "";
            BinaryFile = "";
        }

    }
}
