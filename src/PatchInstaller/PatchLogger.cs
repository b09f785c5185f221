using System;
using System.IO;

namespace PatchInstaller
{
    /// <summary>
    /// Appends timestamped lines to one log file; with no usable path every message is silently
    /// dropped.
    /// </summary>
    internal class PatchLogger
    {
        private string path;

        public PatchLogger(string filepath) //Log File
        {
            this.path = filepath;
        }
        public void message(string msg)
        {
            if (this.path == null)
            {
                return;
            }
            if (this.path == string.Empty)
            {
                return;
            }
            // The folder is never created, so a log path in a missing directory disables logging
            // instead of throwing. A plain file name means the current folder.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(this.path))))
            {
                return;
            }
            using (StreamWriter writer = File.AppendText(this.path))
            {
                writer.WriteLine(string.Format("{0:G}: {1}.", DateTime.Now, msg));
            }
        }
    }
}
