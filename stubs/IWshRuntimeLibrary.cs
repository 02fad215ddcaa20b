// Stand-in for the Windows Script Host COM library (wshom.ocx), not the real COM library: a
// shortcut is saved as a small text file at the .lnk path, one Key=Value line per member.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string path)
        {
            return new IWshShortcut(path);
        }
    }

    public class IWshShortcut
    {
        private readonly string path;

        internal IWshShortcut(string path)
        {
            this.path = path;
        }

        public string Description { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "Description=" + Description,
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "IconLocation=" + IconLocation,
                "WorkingDirectory=" + WorkingDirectory
            });
        }
    }
}
