/*
 * Appends timestamped lines to a shared plugin log file and keeps that file bounded. Each Write
 * either recreates a missing file with a header line or trims an existing one before appending.
 * Any failure is printed to the console, so logging does not throw to the caller.
 */
namespace PluginHelper
{
    using System;
    using System.IO;

    public enum LogLabel { DEBUG, INFO, WARN, ERROR }

    public static class Logger
    {
        public static void Write(LogLabel label, string data)
        {
            Write(label.ToString(), data);
        }

        /// <summary>
        /// Resolved once, when the type is loaded, from Settings.WorkingDirectory: two directories
        /// up and then into log.
        /// </summary>
        private static string logFile = Settings.WorkingDirectory + "\\..\\..\\log\\plugin.log";
        private static int trimSize = 10 * 1024 * 1024;
        /// <summary>
        /// Must be declared after trimSize because static fields initialise in textual order.
        /// trimSize is 10,485,760 bytes and maxSize is 11,534,336, so trimming starts only once the
        /// file is 10% past the size it keeps.
        /// </summary>
        private static int maxSize = trimSize + trimSize / 10;

        public static void Write(string severity, string data)
        {
            try
            {
                if (!File.Exists(logFile))
                {
                    StreamWriter logTemp = new StreamWriter(logFile, true);
                    logTemp.WriteLine("Log file was missing - recreated on " + DateTime.Now.ToString("M/d/yy HH:mm tt"));
                    logTemp.Close();
                }
                else
                {
                    // TrimTextFile reports its own errors to the console, because the log may not
                    // be writable.
                    TrimTextFile(logFile, trimSize);
                }
                using (var sw = File.AppendText(logFile))
                {
                    // Line format: local timestamp, app domain friendly name, upper-cased
                    // severity, then the trimmed message.
                    sw.WriteLine(DateTime.Now.ToString("M/d/yy HH:mm tt") + " " + AppDomain.CurrentDomain.FriendlyName + " " + severity.ToUpper() + ": " + data.Trim());
                }
            }
            catch (SystemException e)
            {
                Console.WriteLine("Could not write to log file: " + e);
            }
        }

        public static void TrimTextFile(string fileName, int size)
        {
            try
            {
                FileInfo sourceFileInfo = new FileInfo(fileName);
                // Files at or below maxSize are left alone. Above it, the last trimSize bytes are
                // read into a buffer, the file is cut to trimSize, and that buffer is written at
                // offset 0, leaving only the newest trimSize bytes.
                if (sourceFileInfo.Length > maxSize)
                {
                    using (MemoryStream ms = new MemoryStream(trimSize))
                    {
                        using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
                        {
                            byte[] bytesToMove = new byte[trimSize];

                            // fetch/write the last bytes from source fs to ms
                            fs.Seek(-trimSize, SeekOrigin.End);
                            fs.Read(bytesToMove, 0, trimSize);
                            ms.Write(bytesToMove, 0, trimSize);

                            // set source fs length to a smaller size and reset position
                            fs.SetLength(trimSize);
                            fs.Position = 0;

                            // fetch/write the bytes from ms to source fs
                            ms.Read(bytesToMove, 0, trimSize);
                            fs.Write(bytesToMove, 0, trimSize);
                            fs.Flush();
                        }
                    }
                }
            }
            catch (SystemException e)
            {
                Console.WriteLine("Something went wrong trimming a file.  Logs might get large if this cannot run." + e);
            }
        }
    }
}
