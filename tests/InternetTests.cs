using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using YoshiLib;

namespace Tests
{
	/// <summary>
	/// Jobs 13 (internet) and 14 (logs), and the rules they rest on, against Game.Web.
	/// </summary>
	public class InternetTests
	{
		const string UploadTrue = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><UploadResponse xmlns=\"http://tempuri.org/\"><UploadResult>true</UploadResult></UploadResponse></soap:Body></soap:Envelope>";

		static string Arg(string url, string name)
		{
			return Regex.Match(url, "[?&]" + name + "=([^&]*)").Groups[1].Value;
		}

		static string NewZip(string name)
		{
			string zip = Path.Combine(YoshiLogger.LOG_DIR, name);
			File.WriteAllBytes(zip, new byte[] { 1, 2, 3 });
			return zip;
		}

		static AppUpdater Updater
		{
			get { return Game.Field<AppUpdater>(Game.Form, "updater"); }
		}

		[Fact]
		public void InternetSendsScoreUploadsLogsAndPollsAgain()
		{
			FeedingYoshi.Form1 form = Game.Form;
			Game.Ui(() => Game.SetField(form, "Score", 25L));
			string zip = NewZip("job13.zip");
			string scoreUrl = null, uploaded = null;
			bool resumed = false;
			Game.Web.Handler = (m, url, body) =>
			{
				if (url.EndsWith("/connect.txt"))
				{
					resumed = uploaded != null;
					return Tuple.Create(resumed ? 503 : 200, "connected");
				}
				if (url.Contains("/ingameupdate.php?"))
				{
					scoreUrl = url;
					return Tuple.Create(200, "new,1700000000");
				}
				if (url.EndsWith("/Service1.asmx") && body.Contains("job13.zip"))
					uploaded = Regex.Match(body, "<filename>(.*)</filename>").Groups[1].Value;
				return Tuple.Create(200, UploadTrue);
			};
			// A restarted poller asks one interval later: a short one here.
			Game.SetField(Updater, "POLL_INTERVAL", 100);
			Updater.Poller.Start();

			Assert.True(Game.WaitFor(() => resumed));
			Game.Web.Handler = (m, u, b) => Tuple.Create(503, "");
			Game.SetField(Updater, "POLL_INTERVAL", 30000);
			Assert.Equal((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FeedingYoshi").GetValue("name"), Uri.UnescapeDataString(Arg(scoreUrl, "name")));
			string mac = Arg(scoreUrl, "mac");
			Assert.Equal("0a1b2c3d4e5f", Regex.Replace(mac, "[^0-9a-fA-F]", "").ToLower());
			Assert.EndsWith(",25", Encryption.GetDecodedString(Arg(scoreUrl, "code"), mac));
			Assert.Equal("job13.zip", uploaded);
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
			string old = Path.Combine(YoshiLogger.LOG_DIR, "yoshiLogold" + DateTime.Now.Ticks + ".txt");
			File.WriteAllText(old, "<log>old</log>");
			YoshiLogger.Init();
			Assert.True(Game.WaitFor(() => !File.Exists(old)));
			Assert.True(Game.WaitFor(() => ZipWith(Path.GetFileName(old))));

			int limit = YoshiLogger.FileSizeLimit;
			try
			{
				YoshiLogger.FileSizeLimit = 2000;
				YoshiLogger.WriteLine("<test>first</test>");
				string log = Game.Field<string>(typeof(YoshiLogger), "currFile");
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

		[Theory]
		[InlineData("ok")]
		[InlineData("ok,soon")]
		public void ScoreReplyWithoutTwoFieldsOrATimeIsError(string reply)
		{
			Game.Init();
			Game.Web.Handler = (m, u, b) => u.Contains("/ingameupdate.php?") ? Tuple.Create(200, reply) : Tuple.Create(503, "");
			SendScoreResult result = null;
			PublicPhp php = new PublicPhp("http://fruitfeed.example/");
			php.OnSendScore += r => result = r;
			php.SendScore("n", "0a1b2c3d4e5f", "1.2.3.4.5");
			Assert.True(Game.WaitFor(() => result != null));
			Assert.Equal("error", result.val);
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
					polledAfterFailure |= tries == 1;
					return tries == 1 ? Tuple.Create(200, "connected") : Tuple.Create(503, "");
				}
				if (url.Contains("/ingameupdate.php?"))
					return Tuple.Create(200, "ok,1700000000");
				if (!url.EndsWith("/Service1.asmx") || !body.Contains("failed.zip"))
					return Tuple.Create(200, UploadTrue);
				if (++tries == 1)
					return Tuple.Create(500, "down");
				keptAfterFailure = File.Exists(zip);
				retriedAfterPoll = polledAfterFailure;
				return Tuple.Create(200, UploadTrue);
			};
			Game.SetField(Updater, "POLL_INTERVAL", 100);
			Game.Call(form, "RecursiveUpload");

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
			form.Abort();
			Game.SetField(Updater, "POLL_INTERVAL", 30000);

			Thread.Sleep(1000);
			Assert.Equal(1, polls);
			Assert.Equal(1, uploads);
			Assert.True(File.Exists(zip));
			File.Delete(zip);
		}
	}
}
