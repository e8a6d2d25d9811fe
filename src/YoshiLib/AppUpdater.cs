using System;
using System.IO;
using System.Net;
using System.Threading;

namespace YoshiLib
{
	/// <summary>
	/// Watches for the internet by asking a url. Initialize starts the poller; on the first good
	/// reply the poller stops itself and OnGotInternet is raised on its thread. Poller.Start
	/// polls again from one interval later, Stop ends polling for good.
	/// </summary>
	public class AppUpdater
	{
		public delegate void GotInternetEventHandler(object sender, EventArgs e);

		/// <summary>
		/// Raised once per good reply, on the poller's thread.
		/// </summary>
		public event GotInternetEventHandler OnGotInternet;

		// milliseconds between two asks while no good reply has come
		private int POLL_INTERVAL = 30000;

		private string url;
		private string mustContain;
		private volatile bool stopped = false;

		private InternetPoller poller;

		/// <param name="url">The url to ask</param>
		/// <param name="mustContain">What the reply must contain to count; "" accepts any successful reply</param>
		public AppUpdater(string url, string mustContain)
		{
			this.url = url;
			this.mustContain = mustContain;
			poller = new InternetPoller(this);
		}

		public InternetPoller Poller
		{
			get
			{
				return poller;
			}
		}

		/// <summary>
		/// Starts polling.
		/// </summary>
		public void Initialize()
		{
			poller.Start(false);
		}

		/// <summary>
		/// Ends polling for good: the poller's thread ends and Start does nothing afterwards.
		/// </summary>
		public void Stop()
		{
			stopped = true;
			poller.Stop();
		}

		/// <summary>
		/// Asks the url once. A reply counts when it succeeds and contains mustContain.
		/// </summary>
		private bool gotInternet(InternetPoller p)
		{
			try
			{
				WebRequest req = WebRequest.Create(url);
				req.Timeout = 10000;
				p.req = req;
				if (stopped)
					return false;
				WebResponse resp = req.GetResponse();
				StreamReader rdr = new StreamReader(resp.GetResponseStream());
				string ret = rdr.ReadToEnd();
				rdr.Close();
				resp.Close();
				return ret.IndexOf(mustContain) >= 0;
			}
			catch (Exception e)
			{
				DebugWriter.WriteLine(e);
				return false;
			}
		}

		/// <summary>
		/// Asks the url (at once, or after one interval on a restart) and then every POLL_INTERVAL on its own thread, until a good reply
		/// or Stop.
		/// </summary>
		public class InternetPoller
		{
			private AppUpdater updater;
			private Thread thread;
			private AutoResetEvent waiter = new AutoResetEvent(false);
			private object locker = new object();
			private bool running = false;
			internal WebRequest req;
			private bool waitFirst;

			internal InternetPoller(AppUpdater updater)
			{
				this.updater = updater;
			}

			/// <summary>
			/// Polling again after a good reply: the first ask comes one interval later, so a
			/// reachable server is not asked back to back. If it is already waiting between asks,
			/// it asks at once.
			/// </summary>
			public void Start()
			{
				Start(true);
			}

			internal void Start(bool waitFirst)
			{
				lock (locker)
				{
					if (updater.stopped)
						return;
					if (running)
					{
						waiter.Set();
						return;
					}
					running = true;
					this.waitFirst = waitFirst;
					waiter.Reset();
					thread = new Thread(new ThreadStart(Run));
					// A reply that stalls mid-body is not ended by Abort; it must not keep the
					// process alive after Exit.
					thread.IsBackground = true;
					thread.Start();
				}
			}

			/// <summary>
			/// Called by AppUpdater.Stop: a wait ends at once and a pending ask is aborted.
			/// </summary>
			internal void Stop()
			{
				lock (locker)
				{
					running = false;
				}
				waiter.Set();
				try
				{
					req.Abort();
				}
				catch {}
			}

			private void Run()
			{
				if (waitFirst)
					waiter.WaitOne(updater.POLL_INTERVAL, false);
				while (!updater.stopped)
				{
					bool good = updater.gotInternet(this);
					lock (locker)
					{
						if (updater.stopped)
							return;
						if (good)
						{
							running = false;
						}
					}
					if (good)
					{
						if (updater.OnGotInternet != null)
							updater.OnGotInternet(updater, EventArgs.Empty);
						return;
					}
					waiter.WaitOne(updater.POLL_INTERVAL, false);
				}
			}
		}
	}
}
