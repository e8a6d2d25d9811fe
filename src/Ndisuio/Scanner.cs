using System;
using System.Threading;

namespace Ndisuio
{
	/// <summary>
	/// A class for semi-continuous scanning. It sets off a background thread to safely scan for
	/// access points at regular intervals. Events are also fired on completion of the scan.
	/// </summary>
	public class Scanner : IDisposable
	{
		public event ScanCompleteEventHandler ScanComplete;
		private bool			active = false;
		private int				delay = 5 * 1000;
		private Thread			runner;

		/// <summary>
		/// Opens the driver and selects the first adapter. Throws if the driver is already open or
		/// no adapter is listed.
		/// </summary>
		public Scanner() 
		{
			NdisuioManager.Init();
			NdisuioManager.CurrentDevice = NdisuioManager.AdaptorNames[0];
		}

		public int Interval
		{
			set {delay = value;}
		}

		/// <summary>
		/// True sets the flag and starts a thread only when none is running, so a running loop goes
		/// on. False clears the flag, and the loop ends after its current sleep step.
		/// </summary>
		public bool Enabled
		{
			set 
			{
				if(value == true)
				{
					active = true;
					if(runner == null)
					{
						runner = new Thread(new ThreadStart(this.timer_Tick));
						runner.Start();
					}
				}
				else
					active = false;
			}
		}

		private void timer_Tick()
		{
			while(active == true)
			{
				// Reports the current list without starting a scan. On any failure the first
				// adapter is selected again, which reopens the driver; if that fails too, the
				// next pass tries again.
				if(ScanComplete != null)
				{
					try
					{
						ScanComplete(NdisuioManager.GetAPList());
					}
					catch(Exception)
					{
						// transient... assume
						try
						{
							NdisuioManager.CurrentDevice = NdisuioManager.AdaptorNames[0];
						}
						catch(Exception)
						{
							// the next pass tries again
						}
					}
				}

				Console.WriteLine("Mcl");

				if(delay > 1000)
				{
					int cnt = 0;
					// Ten short sleeps let a stop take effect quickly: 5000 ms gives ten naps of
					// 500 ms.
					int timeStep = (delay) / 10;

					while(cnt < delay && active == true)
					{
						cnt += timeStep;
						Thread.Sleep(timeStep);
					}
				}
				else
				{
					Thread.Sleep(delay);
				}

			}
			Console.WriteLine("ended");
			runner = null;
		}


		#region Implementation of IDisposable

		/// <summary>
		/// Cleanup: stops the scanning thread and waits for it before closing the driver.
		/// </summary>
		public void Dispose()
		{
			Thread t = runner;
			Enabled = false;
			if(t != null)
				t.Join();
			NdisuioManager.Close();
		}
		#endregion
	}
}
