using System;
using System.IO;

namespace egFtp.Example {
    /// <summary>
    /// Sends what is new in a local folder to /full and /incremental, then brings /full back
    /// into a second folder beside it.
    /// </summary>
    class Program {
        static int Main(string[] args) {
            if (args.Length != 4) {
                Console.WriteLine("Usage: egFtp.Example.exe HOST USER PASSWORD LOCAL_FOLDER");
                return 1;
            }
            string lLocalDirectory = Path.GetFullPath(args[3]).TrimEnd('/', '\\');
            string lDownloadDirectory = lLocalDirectory + "_download";
            egFtp lFtp = new egFtp(args[0], args[1], args[2], false);
            lFtp.LogEvent += (sender, e) => Console.WriteLine(e.Message);
            lFtp.UploadNewFiles("/full", "/incremental", lLocalDirectory, "*", SearchOption.AllDirectories);
            Console.WriteLine("Download into: " + lDownloadDirectory);
            lFtp.DownloadNewFiles("/full", lDownloadDirectory);
            return 0;
        }
    }
}
