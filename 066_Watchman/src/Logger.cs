/*
 * Appends timestamped lines to one log file in the working directory's log folder, and recreates
 * that file with a notice line when it is missing. Before each append, an existing file is checked
 * and, once it grows past about 11 MB, cut back to its newest 10 MB. Errors in either step are
 * caught and printed to the console, so they do not reach the caller.
 */
using System;
using System.IO;

namespace Watchman
{
   public static class Logger
    {
        /// <summary>
        /// This is a static initializer, so the path is built once when the class is first used and
        /// does not follow later changes to Settings.WorkingDirectory.
        /// </summary>
        public static string logFile = Settings.WorkingDirectory + @"\log\main.log";

        private static int trimSize = 10485760;//10 MB
        /// <summary>
        /// 10485760 * 1.1 gives 11534336 bytes, so a trim down to 10485760 leaves about 1 MB of new
        /// entries before the next trim is due.
        /// </summary>
        private static int maxSize = (int)(trimSize * 1.1);
        
        //Severity can be whatever at this point but recomened that this be DEBUG, INFO, or ERROR (all caps).  
        public static void Write(string module, string message)
        {
            try
            {
                if (File.Exists(logFile))
                {
                    TrimTextFile(logFile, trimSize);
                }
                else
                {
                    // The handle from File.Create is closed first so that the StreamWriter can
                    // open the same file for appending.
                    File.Create(logFile).Close();
                    StreamWriter w = new StreamWriter(logFile, true);
                    w.WriteLine("Log file was missing - recreated on " + DateTime.Now.ToString("M/d/yy HH:mm tt"));
                    w.Close();
                }

                using (StreamWriter f = File.AppendText(logFile))
                {
                    f.WriteLine(DateTime.Now.ToString("M/d/yy HH:mm tt") + " " + module.ToUpper() + ": " + message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not write to logger file: " + e);
            }
        }

        public static void TrimTextFile(string fileName, int size)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Length > maxSize)
                {
                    using (var ms = new MemoryStream(trimSize))
                    {
                        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
                        {
                            byte[] data = new byte[trimSize];
                            // Seeking trimSize bytes back from the end makes the buffer hold the
                            // newest 10 MB, which is written from position 0 after SetLength cuts
                            // the file to that size.
                            fs.Seek(-trimSize, SeekOrigin.End);
                            fs.Read(data, 0, trimSize);
                            ms.Write(data, 0, trimSize);
                            fs.SetLength(trimSize);
                            fs.Position = 0;
                            ms.Read(data, 0, trimSize);
                            fs.Write(data, 0, trimSize);
                            fs.Flush();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Something went wrong trimming a file.  Logs might get large if this cannot run." + e);
            }
        }
    }
}
