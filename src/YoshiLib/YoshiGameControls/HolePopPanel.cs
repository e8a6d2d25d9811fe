/*
 * Builds a small wheat-coloured panel with a black border and one child chosen at construction: if
 * in range, an image button whose click raises HoleConnect; otherwise a plain "Not in range."
 * label. Subscribers to HoleConnect get no arguments, only the signal that the button was clicked.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using YoshiLib.UI;

namespace YoshiLib.YoshiGameControls
{
	
	public class HolePopPanel : Panel
	{
		
		private ImageButton connectButton							= new YoshiLib.UI.ImageButton();

		//constants
		private const string IMAGE_TYPE								= ".png";
		private static string EXECUTING_DIR							= Path.GetDirectoryName( Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName );
		
		private const int BORDER									= 5;
		
		private const int CONNECT_X									= 10;
		private const int CONNECT_Y									= 10;
		private const int CONNECT_WIDTH								= 50;
		private const int CONNECT_HEIGHT							= 30;
		private const int CONNECT_BUFFER							= 5;

		public event HoleConnect HoleConnect;
		

		public HolePopPanel(bool inRange)
		{
		
			if(inRange)
			{
				connectButton						= new ImageButton();
				connectButton.Image					= Images.GetImage("Search");
				connectButton.Location				= new Point(BORDER, CONNECT_Y);
				// The width is taken from the panel's Width when the constructor runs, less BORDER
				// on each side: a 200-wide panel gives a 190-wide button.
				connectButton.Size					= new Size(this.Width-2*BORDER, CONNECT_HEIGHT);
				connectButton.Click					+= new EventHandler(connectButton_Click);
				this.Controls.Add(connectButton);
			}
			else
			{
				// This local Label hides the connectButton field, so the field keeps the
				// ImageButton from its initializer.
				Label connectButton					= new Label();
				connectButton.Text					="Not in range.";
				connectButton.Location				= new Point(BORDER, CONNECT_Y);
				connectButton.BackColor				= Color.White;
				connectButton.Size					= new Size(this.Width-2*BORDER, CONNECT_HEIGHT);
				connectButton.TextAlign				= ContentAlignment.TopCenter;
				this.Controls.Add(connectButton);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.Wheat);
			// Width-1 and Height-1 keep the right and bottom edges of the border inside the client
			// area.
			e.Graphics.DrawRectangle(new Pen(Color.Black), 0, 0,this.Width-1,this.Height-1);
			base.OnPaint (e);
		}
		
		
		#region eventHandlers
		private void connectButton_Click(Object sender,EventArgs e)
		{
			if (HoleConnect!=null)
				HoleConnect();
		}
		#endregion

	}
}
