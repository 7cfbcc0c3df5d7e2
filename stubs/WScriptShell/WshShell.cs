// A stand-in for the Windows shell's "WScript.Shell" COM object (shortcut maker), written from its
// callers: the installer creates it by ProgId, calls CreateShortcut and sets the shortcut's
// TargetPath, WorkingDirectory, IconLocation and Description before Save(). Save writes a plain
// text file holding those values instead of a Windows .lnk.
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComVisible(true)]
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut { FullName = PathLink };
        }
    }

    [ComVisible(true)]
    public class WshShortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllText(FullName,
                "TargetPath=" + TargetPath + "\n" +
                "WorkingDirectory=" + WorkingDirectory + "\n" +
                "IconLocation=" + IconLocation + "\n" +
                "Description=" + Description + "\n");
        }
    }
}
