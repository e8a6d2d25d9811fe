using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace YoshiLib.UI
{
	/// <summary>
	/// Fills a bar in proportion to the main battery percentage. The bar is red below 10 percent
	/// and blue otherwise.
	/// </summary>
	public class BatteryMeter:System.Windows.Forms.Panel
	{
		public BatteryMeter()
		{
		}

		[DllImport("coredll.dll")]
		static extern Int64 BatteryDrvrGetLevels();

		/// <summary>
		/// Field order and sizes must match the native structure passed by reference. Reordering or
		/// resizing a field breaks the call.
		/// </summary>
		public struct PowerStatus
		{
			public Byte ACLineStatus;		// AC power status
			public Byte BatteryFlag;			// battery charge status
			public Byte BatteryLifePercent;	// percentage of battery life remaining
			public Byte Reserved1;			// reserved; set to zero
			public Int32 BatteryLifeTime;		// number of seconds of battery life remaining, or -1
			public Int32 BatteryFillLifeTime;	// number of seconds of battery life when at full charge, or -1
			public Byte Reserved2;			// reserved; set to zero
			public Byte BackupBatteryFlag;	// backup battery charge status
			public Byte BackupBatteryLifePercent;	// percentage of backup battery life remaining
			public Byte Reserver3;				// reserved, set to zero
			public Int32 BackupBatteryLifeTime;	// num of secs of backup battery life remaining, -1 if unknown
			public Int32 BackupBatteryFillLifeTime;	// num of secs of backup battery life when at full charge
		};

		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern Boolean GetSystemPowerStatusEx(ref PowerStatus ps, Boolean update);


		public static int GetBatt()
		{

			PowerStatus ps = new PowerStatus();
			// Passing false reads cached values. The result is not checked, so a failed call
			// leaves the struct zeroed and reports 0.
			GetSystemPowerStatusEx(ref ps, false);
			return ps.BatteryLifePercent;

		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// The panel is cleared to white so the part of the bar that is not filled shows white.
			e.Graphics.Clear(Color.White);
			base.OnPaintBackground (e);
		}
		

		protected override void OnPaint(PaintEventArgs e)
		{
			// The percentage is scaled to 0 to 1. For example, 45 percent on a 200-pixel-wide
			// meter fills 90 pixels in blue.
			double batt = BatteryMeter.GetBatt();
			batt = batt /100;
			Color c;
			if(batt < .1)
				c = Color.Red;
			else
				c = Color.Blue;
			double width = this.Width*batt;
			
			SolidBrush brush = new SolidBrush(c);
			e.Graphics.FillRectangle(brush, 0,0, (int)width, this.Height);
			brush.Dispose();
			
		}

	
	}
}
