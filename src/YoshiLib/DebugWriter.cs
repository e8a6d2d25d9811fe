/*
 * Static logger that writes messages, optionally timestamped, to the console, a rolling text file
 * or both, each enabled by its own flag. Files are named from FilenameStart plus the current tick
 * count, and a new one is opened once the current one reaches FileSizeLimit bytes.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace YoshiLib
{
	public class DebugWriter
	{
        public static string FilenameStart = "debug";//no extension necessary
        public static int FileSizeLimit = 500000;
        /// <summary>
        /// Both outputs are off by default, so nothing is written until a caller sets ConsoleOut or
        /// FileOut.
        /// </summary>
        public static bool ConsoleOut = false, FileOut = false, Timestamp = true;
        public static string FileLocation = "";

        public DebugWriter() {
            
        }

        private static string currFile = null;
        private static StreamWriter fileStream = null;
        private static FileInfo fileInfo;

        /// <summary>
        /// Closes the shared stream and resets its state so the next file write opens a new file.
        /// </summary>
        ~DebugWriter()
        {
            if (fileStream != null) {
                fileStream.Close();
                fileStream = null;
                currFile = null;
            }
        }

        public static void Flush()
        {
            if (fileStream != null) {
                fileStream.Flush();
            }
        }

        public static void Write(string message)
        {
            if (ConsoleOut)
            {
                if (Timestamp)
                {
                    Console.Write(DateTime.Now + ": ");
                }
                Console.Write(message);
                
            }
            if (FileOut)
            {
                fileOut(message);
            }
        }

        /// <summary>
        /// Calls ToString on message, so null throws; the timestamp is added once per call, not per
        /// line.
        /// </summary>
        public static void WriteLine(object message)
        {
            Write(message.ToString() + "\r\n");
        }

        private static void fileOut(string message)
        {
            // The first write, or the first after a roll-over, opens a new file whose tick-count
            // suffix keeps names apart.
            if (currFile == null) {
                string name = FilenameStart + DateTime.Now.Ticks + ".txt";
                fileStream = new StreamWriter(name, false);
                currFile = name;
                // AutoFlush makes each write reach the file so the size check below sees it.
                fileStream.AutoFlush = true;
                fileInfo = new FileInfo(currFile);
            }
            if (Timestamp)
            {
                fileStream.Write(DateTime.Now + ": ");
            }
            fileStream.Write(message);
            fileInfo.Refresh();
            // Once the limit is reached the file is closed and forgotten; the message just written
            // stays in it.
            if (fileInfo.Length >= FileSizeLimit)
            {
                fileStream.Close();
                fileStream = null;
                currFile = null;
            }
        }

	}
}
