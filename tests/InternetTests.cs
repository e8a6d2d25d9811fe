/*
 * Drives the game's network paths against Game.Web and short-lived cut-off servers. These paths
 * are the poller's connect check, the score request with its encoded code argument, log zips sent
 * as SOAP uploads, and the logger's rotation into zip files. Tests that change Handler,
 * POLL_INTERVAL or the logger limits put them back afterwards. The one Form1 and the static logger
 * are shared across the run, and the tests run one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using YoshiLib;
using YoshiLib.YoshiGameControls;

namespace Tests
{
	/// <summary>
	/// The internet connection and the logs, and the rules they rest on, against Game.Web.
	/// </summary>
	public class InternetTests
	{
		/// <summary>
		/// A SOAP reply whose UploadResult is true. Because it starts with an XML declaration,
		/// WebServer serves it as text/xml.
		/// </summary>
		const string UploadTrue = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><UploadResponse xmlns=\"http://tempuri.org/\"><UploadResult>true</UploadResult></UploadResponse></soap:Body></soap:Envelope>";

		/// <summary>
		/// Returns the raw, still escaped value. For example, Arg("/x?a=1&amp;name=Tom%20B",
		/// "name") gives "Tom%20B". A missing name gives "", because an unmatched group's Value is
		/// empty.
		/// </summary>
		static string Arg(string url, string name)
		{
			return Regex.Match(url, "[?&]" + name + "=([^&]*)").Groups[1].Value;
		}

		/// <summary>
		/// Writes a three-byte file into LOG_DIR, which the upload tests expect the game to send
		/// and then delete.
		/// </summary>
		static string NewZip(string name)
		{
			string zip = Path.Combine(YoshiLogger.LOG_DIR, name);
			File.WriteAllBytes(zip, new byte[] { 1, 2, 3 });
			return zip;
		}

		/// <summary>
		/// A loopback server, reached without the proxy, that reads each request's head, writes
		/// answer and closes the connection.
		/// </summary>
		static string Cut(string answer)
		{
			// Port 0 lets the system pick the port that the returned URL carries.
			TcpListener cut = new TcpListener(IPAddress.Loopback, 0);
			cut.Start();
			new Thread(() =>
			{
				while (true)
					using (TcpClient c = cut.AcceptTcpClient())
					{
						StreamReader r = new StreamReader(c.GetStream());
						// Reads only up to the blank line after the head, so any request body is
						// left unread and the connection closes under it.
						while (!string.IsNullOrEmpty(r.ReadLine())) { }
						byte[] b = Encoding.ASCII.GetBytes(answer);
						c.GetStream().Write(b, 0, b.Length);
					}
			}) { IsBackground = true }.Start();
			return "http://127.0.0.1:" + ((IPEndPoint)cut.LocalEndpoint).Port + "/";
		}

		/// <summary>
		/// Read from the form's private field on every use.
		/// </summary>
		static AppUpdater Updater
		{
			get { return Game.Field<AppUpdater>(Game.Form, "updater"); }
		}

		/// <summary>
		/// Runs the whole chain: a poll answered 200, the score request, the log uploads, then a
		/// later poll.
		/// </summary>
		[Fact]
		public void InternetSendsScoreUploadsLogsAndPollsAgain()
		{
			FeedingYoshi.Form1 form = Game.Form;
			// Set on the form's thread, and as a long, because Field later unboxes Score as long.
			Game.Ui(() => Game.SetField(form, "Score", 25L));
			string zip = NewZip("sent.zip");
			string scoreUrl = null, uploaded = null;
			bool resumed = false;
			Game.Web.Handler = (m, url, body) =>
			{
				if (url.EndsWith("/connect.txt"))
				{
					// The first poll after an upload sets resumed and gets 503, so the chain does
					// not start again.
					resumed = uploaded != null;
					return Tuple.Create(resumed ? 503 : 200, "connected");
				}
				if (url.Contains("/ingameupdate.php?"))
				{
					scoreUrl = url;
					// A reply of two comma-separated fields, the second numeric, which the Theory
					// below shows is the shape the game accepts.
					return Tuple.Create(200, "new,1700000000");
				}
				// Only the upload naming sent.zip is recorded. Other zips in the log folder are
				// still answered with UploadTrue.
				if (url.EndsWith("/Service1.asmx") && body.Contains("sent.zip"))
					uploaded = Regex.Match(body, "<filename>(.*)</filename>").Groups[1].Value;
				return Tuple.Create(200, UploadTrue);
			};
			// A restarted poller asks one interval later: a short one here.
			Game.SetField(Updater, "POLL_INTERVAL", 100);
			Updater.Poller.Start();

			Assert.True(Game.WaitFor(() => resumed));
			// Reset before the asserts, so a failed assert does not leave the shared poller on a
			// fast interval and this handler.
			Game.Web.Handler = (m, u, b) => Tuple.Create(503, "");
			Game.SetField(Updater, "POLL_INTERVAL", 30000);
			Assert.Equal((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FeedingYoshi").GetValue("name"), Uri.UnescapeDataString(Arg(scoreUrl, "name")));
			string mac = Arg(scoreUrl, "mac");
			Assert.Equal("0a1b2c3d4e5f", Regex.Replace(mac, "[^0-9a-fA-F]", "").ToLower());
			// Decoding code with the mac as key gives text that ends in the score, here ",25".
			Assert.EndsWith(",25", Encryption.GetDecodedString(Arg(scoreUrl, "code"), mac));
			Assert.Equal("sent.zip", uploaded);
			Assert.False(File.Exists(zip));
			Assert.Empty(Directory.GetFiles(YoshiLogger.LOG_DIR, "*.zip"));
			Assert.Equal(0L, Game.Ui(() => Game.Field<long>(form, "Score")));
		}

		[Fact]
		public void LogsAreZippedAtStartAndAtTheSizeLimit()
		{
			FeedingYoshi.Form1 form = Game.Form;
			// What is left from an earlier run: the current log closed, and one more old log.
			YoshiLogger.CloseCurrentLog();
			// Ticks makes the name unique, so files from an earlier run do not collide with it.
			string old = Path.Combine(YoshiLogger.LOG_DIR, "yoshiLogold" + DateTime.Now.Ticks + ".txt");
			File.WriteAllText(old, "<log>old</log>");
			YoshiLogger.Init();
			// Zipping may happen after Init returns, so the test waits both for the log to go and
			// for a zip holding it.
			Assert.True(Game.WaitFor(() => !File.Exists(old)));
			Assert.True(Game.WaitFor(() => ZipWith(Path.GetFileName(old))));

			int limit = YoshiLogger.FileSizeLimit;
			try
			{
				// Each 200-x line is 213 characters with its tags, so the 2000 limit is crossed
				// after about ten writes. The loop stops as soon as currFile changes, or after 100
				// writes.
				YoshiLogger.FileSizeLimit = 2000;
				YoshiLogger.WriteLine("<test>first</test>");
				string log = Game.Field<string>(typeof(YoshiLogger), "currFile");
				// LOG_DIR ends with a separator, so one is added to the directory name before
				// comparing.
				Assert.Equal(YoshiLogger.LOG_DIR, Path.GetDirectoryName(log) + Path.DirectorySeparatorChar);
				for (int i = 0; i < 100 && Game.Field<string>(typeof(YoshiLogger), "currFile") == log; i++)
					YoshiLogger.WriteLine("<test>" + new string('x', 200) + "</test>");
				Assert.True(Game.WaitFor(() => !File.Exists(log)));
				Assert.True(Game.WaitFor(() => ZipWith(Path.GetFileName(log))));
			}
			finally
			{
				YoshiLogger.FileSizeLimit = limit;
			}
		}

		[Fact]
		public void LogWritersGoOnAfterAFailedOpenOrAFullFile()
		{
			Assert.NotNull(Game.Form);
			YoshiLogger.CloseCurrentLog();
			string dir = YoshiLogger.LOG_DIR;
			// The folder does not exist, so opening the log fails. The write must not throw, and
			// the next write, after LOG_DIR is restored, must land in a file.
			YoshiLogger.LOG_DIR = Path.Combine(dir, "missing") + Path.DirectorySeparatorChar;
			YoshiLogger.WriteLine("<test>lost</test>");
			YoshiLogger.LOG_DIR = dir;
			YoshiLogger.WriteLine("<test>kept</test>");
			string log = Game.Field<string>(typeof(YoshiLogger), "currFile");
			YoshiLogger.CloseCurrentLog();
			Assert.Contains("<test>kept</test>", File.ReadAllText(log));

			DebugWriter.FileOut = true;
			// A 10-byte limit is passed by the first line. The test passes if WriteLine and Flush
			// both return without throwing.
			DebugWriter.FileSizeLimit = 10;
			try
			{
				DebugWriter.WriteLine("past the limit");
				DebugWriter.Flush();
			}
			finally
			{
				DebugWriter.FileOut = false;
				// Reset to 500000, not to a saved value.
				DebugWriter.FileSizeLimit = 500000;
			}
		}

		[Fact]
		public void OldLogsAreZippedPastALockedOne()
		{
			string[] logs = { Path.Combine(Game.Dir, "oldlog1.txt"), Path.Combine(Game.Dir, "oldlog2.txt") };
			File.WriteAllText(logs[0], "<log>1</log>");
			File.WriteAllText(logs[1], "<log>2</log>");
			// FileShare.None holds logs[1], so CompressOldLogs cannot open it. logs[0] must still
			// be zipped and deleted, and logs[1] left in place.
			using (new FileStream(logs[1], FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				YoshiLogger.CompressOldLogs(logs);
			Assert.False(File.Exists(logs[0]));
			Assert.True(File.Exists(logs[1]));
			// The zip is named after the log, with .zip in place of .txt, next to it.
			using (ZipFile z = new ZipFile(Path.Combine(Game.Dir, "oldlog1.zip")))
				Assert.NotNull(z.GetEntry("oldlog1.txt"));
		}

		/// <summary>
		/// Looks for entry in any zip in LOG_DIR. Zips that fail to open, for example one still
		/// being written, are skipped, so WaitFor keeps polling.
		/// </summary>
		static bool ZipWith(string entry)
		{
			foreach (string zip in Directory.GetFiles(YoshiLogger.LOG_DIR, "*.zip"))
			{
				try
				{
					using (ZipFile z = new ZipFile(zip))
						if (z.GetEntry(entry) != null)
							return true;
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// "ok" has one field, and "ok,soon" has a second field that is not a number. Both must
		/// come back as val "error".
		/// </summary>
		[Theory]
		[InlineData("ok")]
		[InlineData("ok,soon")]
		public void ScoreReplyWithoutTwoFieldsOrATimeIsError(string reply)
		{
			// Only the environment and Web are needed here. Form1 is not started.
			Game.Init();
			Game.Web.Handler = (m, u, b) => u.Contains("/ingameupdate.php?") ? Tuple.Create(200, reply) : Tuple.Create(503, "");
			SendScoreResult result = null;
			PublicPhp php = new PublicPhp("http://fruitfeed.example/");
			php.OnSendScore += r => result = r;
			php.SendScore("n", "0a1b2c3d4e5f", "1.2.3.4.5");
			Assert.True(Game.WaitFor(() => result != null));
			Assert.Equal("error", result.val);
		}

		/// <summary>
		/// A score answer cut off while it is read is an error, whether anyone listens or not.
		/// </summary>
		[Fact]
		public void ScoreAnswerCutOffIsError()
		{
			// The chunk size 10 is hex for 16 bytes, but only "ok," follows before the connection
			// closes, so the body ends early.
			string server = Cut("HTTP/1.1 200 X\r\nTransfer-Encoding: chunked\r\n\r\n10\r\nok,");
			SendScoreResult result = null;
			PublicPhp heard = new PublicPhp(server);
			heard.OnSendScore += r => result = r;
			// The same cut answer goes to a PublicPhp with an OnSendScore handler and to one
			// without, so the error path must also work with no handler attached.
			foreach (PublicPhp php in new[] { heard, new PublicPhp(server) })
			{
				WebRequest req = WebRequest.Create(server + "ingameupdate.php");
				php.SendScoreComplete(req.BeginGetResponse(null, req));
			}
			// Asserted without waiting, so the result must be raised before SendScoreComplete
			// returns.
			Assert.Equal("error", result.val);
		}

		/// <summary>
		/// Php, which nothing in the game calls: names with URL-special characters arrive whole.
		/// </summary>
		[Fact]
		public void PlayerNameAndTeamArriveWhole()
		{
			string url = null;
			Game.Web.Handler = (m, u, b) =>
			{
				if (!u.Contains("/SetPlayerInfo.php?"))
					return Tuple.Create(503, "");
				url = u;
				return Tuple.Create(200, "2");
			};
			// SERVER is static, so it is set through the type.
			Game.SetField(typeof(Php), "SERVER", "http://fruitfeed.example/");
			Assert.True(Php.UpdatePlayerInfo("hw", "Tom & Jerry", "Red=1", 5, Game.Field<FruitBasketControl>(Game.Form, "basketCtl")));
			// Unescaped, the & would split the query, and Arg would give "Tom " for name.
			Assert.Equal("Tom & Jerry", Uri.UnescapeDataString(Arg(url, "name")));
			Assert.Equal("Red=1", Uri.UnescapeDataString(Arg(url, "team")));
		}

		/// <summary>
		/// UploadFileEx, which nothing in the game creates: an upload that works and one whose
		/// connection drops while the body is written are each reported, and the file is let go.
		/// </summary>
		[Fact]
		public void UploadIsReportedAndLetsGoOfTheFile()
		{
			Game.Init();
			string file = Path.Combine(Game.Dir, "upload.zip");
			// 1 MiB of zeros, so the body is still being written when the Cut server closes the
			// connection.
			File.WriteAllBytes(file, new byte[1 << 20]);
			Game.Web.Handler = (m, u, b) => Tuple.Create(u.Contains("/doupload.php") ? 200 : 503, "");
			// The first server goes through the proxy, where doupload.php gets 200. The second is
			// a Cut server that answers nothing and closes.
			foreach (string server in new[] { "http://uploads.example/", Cut("") })
			{
				bool? worked = null;
				Action<bool> done = w => worked = w;
				object up = Activator.CreateInstance(typeof(PublicPhp).Assembly.GetType("YoshiLib.UploadFileEx"), server);
				EventInfo ev = up.GetType().GetEvent("OnUploadFile");
				// CreateDelegate turns the lambda into whatever delegate type the event declares.
				ev.AddEventHandler(up, Delegate.CreateDelegate(ev.EventHandlerType, done.Target, done.Method));
				Game.Call(up, "Upload", file, null, null);
				Assert.True(Game.WaitFor(() => worked != null));
				Assert.Equal(server.Contains("uploads"), worked.Value);
				// File.OpenWrite fails while another handle holds the file, so this line checks
				// that the uploader has let it go.
				File.OpenWrite(file).Close();
			}
		}

		[Fact]
		public void FailedUploadKeepsTheFileAndTriesAgainAtTheNextConnection()
		{
			FeedingYoshi.Form1 form = Game.Form;
			string zip = NewZip("failed.zip");
			int tries = 0;
			bool polledAfterFailure = false, keptAfterFailure = false, retriedAfterPoll = false;
			Game.Web.Handler = (m, url, body) =>
			{
				if (url.EndsWith("/connect.txt"))
				{
					// A poll counts only after the first upload of failed.zip has failed, and only
					// then does connect.txt answer 200.
					polledAfterFailure |= tries == 1;
					return tries == 1 ? Tuple.Create(200, "connected") : Tuple.Create(503, "");
				}
				if (url.Contains("/ingameupdate.php?"))
					return Tuple.Create(200, "ok,1700000000");
				if (!url.EndsWith("/Service1.asmx") || !body.Contains("failed.zip"))
					return Tuple.Create(200, UploadTrue);
				// The first upload of failed.zip gets 500. The second records whether the file was
				// still there and whether a poll came in between.
				if (++tries == 1)
					return Tuple.Create(500, "down");
				keptAfterFailure = File.Exists(zip);
				retriedAfterPoll = polledAfterFailure;
				return Tuple.Create(200, UploadTrue);
			};
			Game.SetField(Updater, "POLL_INTERVAL", 100);
			// The chain is started directly, not by the poller, so the retry must come from a
			// later poll.
			Game.Call(form, "RecursiveUpload");

			// The file is deleted only after the second, successful upload.
			Assert.True(Game.WaitFor(() => !File.Exists(zip)));
			Game.Web.Handler = (m, u, b) => Tuple.Create(503, "");
			Game.SetField(Updater, "POLL_INTERVAL", 30000);
			Assert.Equal(2, tries);
			Assert.True(keptAfterFailure);
			Assert.True(retriedAfterPoll);
		}

		[Fact]
		public void CancelledUploadEndsTheChain()
		{
			FeedingYoshi.Form1 form = Game.Form;
			string zip = NewZip("cancelled.zip");
			int polls = 0, uploads = 0;
			ManualResetEvent never = new ManualResetEvent(false);
			Game.Web.Handler = (m, url, body) =>
			{
				// ++polls runs for every connect request, so polls counts them all. Only the first
				// gets 200.
				if (url.EndsWith("/connect.txt") && ++polls == 1)
					return Tuple.Create(200, "connected");
				if (url.Contains("/ingameupdate.php?"))
					return Tuple.Create(200, "ok,1700000000");
				if (url.EndsWith("/Service1.asmx"))
				{
					uploads++;
					// No answer: the upload is cancelled while it waits.
					never.WaitOne();
				}
				return Tuple.Create(503, "");
			};
			// A restarted poller asks one interval later: a short one here.
			Game.SetField(Updater, "POLL_INTERVAL", 100);
			Updater.Poller.Start();
			Assert.True(Game.WaitFor(() => uploads == 1));
			// Aborts while the only upload request is still waiting for its reply.
			form.Abort();
			Game.SetField(Updater, "POLL_INTERVAL", 30000);

			// Leaves a second, ten 100 ms intervals, for any further poll or upload to show up
			// before the counts are checked.
			Thread.Sleep(1000);
			Assert.Equal(1, polls);
			Assert.Equal(1, uploads);
			Assert.True(File.Exists(zip));
			File.Delete(zip);
		}
	}
}
