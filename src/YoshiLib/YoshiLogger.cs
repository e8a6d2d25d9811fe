/*
 * Writes game events as tagged text records into size-limited log files under a Logs folder beside
 * the executable, and zips logs on pool threads. Write sends text to the console and/or fileOut.
 * fileOut opens a new file on the first write after a close, wraps each message in a record, and
 * once the file reaches FileSizeLimit closes it and queues it for compression. Init creates the
 * folder and zips any leftover .txt logs into one archive. The Log helpers only build tag strings
 * from game objects and pass them to WriteLine.
 */
using System;
using System.IO;
using SelfDiscoveringSpaces;
using Ndisuio;
using YoshiLib.YoshiGameControls;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using System.Reflection;

namespace YoshiLib {
	public class YoshiLogger {
		public static string LOG_DIR = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar;
		public static string FilenameStart = "yoshiLog";
		/// <summary>
		/// The limit is in bytes, compared with FileInfo.Length after each record.
		/// </summary>
		public static int FileSizeLimit = 500000;
		public static bool ConsoleOut = false;
		public static bool FileOut = true;
		public static bool Timestamp = true;
		public static string FileLocation = "";

		private static string currFile = null;
		private static StreamWriter fileStream = null;
		private static FileInfo fileInfo;
		/// <summary>
		/// Counts CompressAndDelete calls in progress; each call adds one on entry and removes one
		/// on exit.
		/// </summary>
		private static int compressing = 0;
		public static bool currentlyCompressingOldLogs = false;

		public static void Write(string message) {
			if (ConsoleOut) {
				if (Timestamp) Console.Write(DateTime.Now + ": ");
				Console.Write(message);
			}
			if (FileOut) fileOut(message);
		}

		public static void WriteLine(object message) {
			// A null message throws here before anything is written.
			Write(message.ToString() + "\r\n");
		}

		/// <summary>
		/// Writes the closing tag only while a file is open; the next Write then starts a new file.
		/// </summary>
		public static void CloseCurrentLog() {
			if (currFile != null) {
				fileStream.WriteLine("</log>");
				fileStream.Close();
				currFile = null;
			}
		}

		/// <summary>
		/// For example, {a, b, c} becomes "a&lt;li&gt;b&lt;li&gt;c".
		/// </summary>
		public static void FilesUploaded(string[] files) {
			string filestr = "";
			for (int i=0;i<files.Length;i++) {
				if (i > 0) {
					filestr += "<li>"+files[i];
				} else {
					filestr += files[i];
				}
			}
			WriteLine("<filesuploaded>" + filestr + "</filesuploaded>");
		}

		public static string LogApObject(APObject ap) {
			return "<mac>" + ap.Mac + "</mac>\n" + 
				"<ssid>" + ap.SSID + "</ssid>\n" +
				"<type>" + (int)ap.APType + "</type>\n" +
				"<crops>" + ap.Crops + "</crops>\n" +
				"<fruit>" + ap.Fruit.ToString() + "</fruit>\n" +
				"<picked>" + ap.Picked + "</picked>\n" +
				"<version>" + ap.Version + "</version>\n" +
				"<reseed>" + ap.Reseed + "</reseed>\n" +
				"<wants>" + ap.GetWantsServerString() + "</wants>\n";
		}

		public static string LogTextRecord(TextRecord tr) {
			string text = string.Empty;
			// For example, an entry name=x becomes "<name>x</name>", in the key order of the
			// entries collection.
			foreach (string key in tr.Entries.Keys) {
				text += "<" + key + ">" + tr.Entries[key] + "</" + key + ">";
			}
			return text;

		}


		public static string LogPeerObject(Peer peer) {
			return "<userid>" + peer.ID + "</userid>" + LogTextRecord(peer.TextRecord);
		}

		public static string LogBasket(FruitBasketControl basket) {
			return basket.ToString();
		}
		
		public static string LogSwapMessage(SwapMessage sm) {
			string sender = LogPeerObject(sm.SenderPeer);
			string reciever = LogPeerObject(sm.RecieveingPeer);
			string accept = sm.Accept;
			string wanted = sm.Wanted;
			string give = sm.Give;

			return "<swapmessage><sender>" + sender + "</sender>" + 
				"<reciever>" + reciever + "</reciever>" + 
				"<give>" + give + "</give>" + 
				"<wanted>" + wanted + "</wanted>" + 
				"<accept>" + accept + "</accept>" + 
				"</swapmessage>";
		}

		public static void LogScore(long sc) {
			WriteLine("<score>"+sc+"</score>");
		}

		public static void LogFeeding(APObject ap, string items) {
			WriteLine("<feed>" + LogApObject(ap) + "<items>" + items + "</items></feed>");
		}

		public static void LogPicking(APObject ap, string item) {
			WriteLine("<pick>" + LogApObject(ap) + "<item>" + item + "</item></pick>");
		}

		public static void LogCurrentScreen(string str) {
			WriteLine("<screenchg>" + str + "</screenchg>");
		}

		public static void LogSeeding(APObject ap, string seed) {
			WriteLine("<seeding>"+LogApObject(ap)+"<seed>" + seed + "</seed></seeding>");
		}

		public static void LogPickSeed(APObject ap, string seed) {
			WriteLine("<pickseed>"+LogApObject(ap)+"<seed>" + seed + "</seed></pickseed>");
		}

		public static void LogVideoStarted() {
			WriteLine("<videoStarted>"+DateTime.Now+"</videoStarted>");
		}

		/// <summary>
		/// Every exception is swallowed, so logging never throws to callers; a failed write simply
		/// loses that message.
		/// </summary>
		private static void fileOut(string message) {
			try {
				if (currFile == null) {
					MacAddress mac = NdisuioManager.PhysicalAddress();
					// For example: LOG_DIR, then "yoshiLog", the adapter MAC, the current ticks
					// and ".txt". The ticks keep each new file's name distinct.
					string name = LOG_DIR + FilenameStart + mac +  DateTime.Now.Ticks + ".txt";

					fileStream = new StreamWriter(name, false);
					currFile = name;
					fileStream.AutoFlush = true;
					fileInfo = new FileInfo(currFile);

					//write header, start the log
					fileStream.WriteLine("\n<log=\"" + mac + "\">");
				}
				fileStream.WriteLine("\n<record>");
				fileStream.WriteLine("\n" + "<type=\"event\">");
				if (Timestamp) fileStream.WriteLine("<timestamp>" + DateTime.Now.Ticks+"</timestamp>");
				fileStream.Write(message);
				fileStream.WriteLine("</record>\n");
				// Refresh is needed because FileInfo caches its length; without it, the size check
				// would never see the file grow.
				fileInfo.Refresh();
				if (fileInfo.Length >= FileSizeLimit) {
					CloseCurrentLog();
					WaitCallback callback = new WaitCallback(CompressAndDeleteLowPriority);
					// fileInfo still points at the file just closed, so its full name is what gets
					// compressed. The next write opens a fresh file.
					ThreadPool.QueueUserWorkItem(callback, fileInfo.FullName);
				}
			} catch (Exception) {}
		}

		public static void CompressAndDeleteLowPriority(object o) {
			// Lowers this pool thread's priority before the compression work starts.
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			CompressAndDelete(o);
		}

		public static void CompressAndDelete(object o) {
			compressing++;
			try {
				string filename = (string)o;
				// Every ".txt" in the path is replaced, not only the extension.
				string outFilename = filename.Replace(".txt", ".zip");
				int i = 0;
				// Each pass swaps "i.zip" for "(i+1).zip", so the name changes only once i matches
				// its last digit. For example, if a name ending in "7.zip" exists, passes 0 to 6
				// leave it unchanged and pass 7 makes it end in "8.zip".
				while (File.Exists(outFilename)) {
					outFilename = outFilename.Replace(i + ".zip", (++i )+ ".zip");
				}

				ZipOutputStream zos = new ZipOutputStream(File.Create(outFilename));
				zos.SetLevel(5);
				FileStream fs = File.OpenRead(filename);
				// The whole log is read into memory with one Read, which works because the file is
				// about FileSizeLimit in size.
				byte[] bytes = new byte[fs.Length];
				fs.Read(bytes, 0, bytes.Length);
				fs.Close();

				string newEntryName = filename.Substring(filename.LastIndexOf(Path.DirectorySeparatorChar)+1);

				ZipEntry entry = new ZipEntry(newEntryName);
				zos.PutNextEntry(entry);
				zos.Write(bytes, 0, bytes.Length);
				zos.Finish();
				zos.Close();
				// The text log is deleted only after the archive is closed; an exception before
				// this point leaves the .txt file in place.
				File.Delete(filename);
			} catch (Exception) {}
			compressing--;
		}

		public static void Init() {
			// Must run before the first write, because fileOut's StreamWriter needs the Logs
			// folder to exist.
			if (!Directory.Exists(LOG_DIR)) Directory.CreateDirectory(LOG_DIR);
			string[] txtFiles = findTxtFiles();
			if (txtFiles.Length > 0) {
				WaitCallback callback = new WaitCallback(CompressOldLogs);
				ThreadPool.QueueUserWorkItem(callback, txtFiles);
			}
		}

		public static string[] findTxtFiles() {
			string[] files = Directory.GetFiles(LOG_DIR, "*.txt");
			return files;
		}

		/// <summary>
		/// Packs every given file into one zip named after the first file, replacing any existing
		/// zip of that name. If the archive cannot be created, every file is kept. Each file that
		/// opens is added and then deleted.
		/// </summary>
		public static void CompressOldLogs(object o) {
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			string[] txtFiles = (string[]) o;
			
			// The array must not be empty; Init queues this method only when at least one file
			// exists.
			string outFile = txtFiles[0].Replace(".txt", ".zip");

			try {
				if (File.Exists(outFile)) {
					File.Delete(outFile);
				}
			} catch {}
			FileStream fs = null;
			try {
				fs = File.Create(outFile);
			} catch {
				return;
			}
			ZipOutputStream zos = new ZipOutputStream(fs);
			zos.SetLevel(5);

			foreach (string file in txtFiles) {
				FileStream s;
				try {
					s = File.OpenRead(file);
				} catch {
					// A log that is locked or unreadable is kept for a later run.
					continue;
				}
				byte[] bytes = new byte[s.Length];
				s.Read(bytes, 0, bytes.Length);
				string newEntryName = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar)+1);
				
				ZipEntry entry = new ZipEntry(newEntryName);
				zos.PutNextEntry(entry);
				zos.Write(bytes, 0, bytes.Length);
				s.Close();
				File.Delete(file);
			}
			zos.Finish();
			zos.Close();

			// This flag is only cleared here; nothing in this class sets it to true.
			currentlyCompressingOldLogs = false;
		}
	}
}
