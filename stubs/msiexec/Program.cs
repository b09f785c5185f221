// Stand-in for Windows Installer (msiexec.exe), which does not exist off Windows. It installs
// nothing: it appends its command line to msiexec.log in the working directory and exits 0 when
// the patch file given after /P exists, else 87 (ERROR_INVALID_PARAMETER).
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        File.AppendAllText("msiexec.log", string.Join(" ", args) + Environment.NewLine);
        int patch = Array.IndexOf(args, "/P");
        return patch >= 0 && patch + 1 < args.Length && File.Exists(args[patch + 1]) ? 0 : 87;
    }
}
