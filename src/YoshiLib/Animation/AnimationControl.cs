/*
 * Plays a filmstrip animation, where one image holds every frame side by side, each frameWidth
 * pixels wide. A Windows Forms timer moves currentFrame forward on each tick and invalidates the
 * control. Painting then draws the background image and the current frame's slice into an
 * offscreen buffer, with the TRANSPARENCY colour keyed out, and copies the buffer to the screen.
 * Start loops without end, while Run counts ticks down, then stops on endFrame and raises
 * AnimFinished. The buffer is made again whenever the control's size changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;


namespace YoshiLib.Animation
{
	public class AnimationControl:System.Windows.Forms.Control
	
	{	
		//Field variables
		private System.Drawing.Image filmStripImage = null;
		private System.Drawing.Image backGroundImage = null;
		private int frameWidth = 0;
		private int itterations = 0;
		private int currentFrame = 0;
		private int numberOfFrames = 0;
		private bool numItterationsSet = false;
		private Bitmap buffer = null;
		private AnimationFinishedEventHandler animFinished = null;
		protected Timer timer = null;
		private ImageAttributes imageAttr;
		public int endFrame = 0;
		public static Color TRANSPARENCY = Color.FromArgb(231, 18, 224);

		//Constructors

		public AnimationControl ()
		{
			this.buffer = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));
			this.imageAttr = new ImageAttributes();
			this.imageAttr.SetColorKey(TRANSPARENCY,TRANSPARENCY);
			this.timer = new Timer();
			this.timer.Tick += new EventHandler(this.timer_Tick);
		}
				
		public AnimationControl(string filmStripName, int frameWidth, int frameRate)
		{
			this.filmStripImage = new Bitmap(filmStripName);
			this.frameWidth = frameWidth;
			this.imageAttr = new ImageAttributes();
			this.imageAttr.SetColorKey(TRANSPARENCY,TRANSPARENCY);
			this.buffer = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));
			// Integer division drops any leftover strip width: a 100-pixel strip with 30-pixel
			// frames gives 3 frames. frameWidth must be non-zero here.
			this.numberOfFrames = this.filmStripImage.Width/frameWidth;
			this.timer = new System.Windows.Forms.Timer();
			this.timer.Interval = frameRate;
			this.timer.Tick += new EventHandler(this.timer_Tick);
		}


		public void NewFilmStrip(System.Drawing.Image filmStripImage, int frameWidth, int frameRate)
		{
			this.filmStripImage = filmStripImage;
			// A null image or a non-positive width keeps the previous frame count, so the tick
			// handler still wraps at the old value.
			if(filmStripImage!=null && frameWidth>0)
				this.numberOfFrames = filmStripImage.Width/frameWidth;
			this.frameWidth = frameWidth;
			this.timer.Interval = frameRate;
			this.Invalidate();
		}


		//Public Accessor
		public new System.Drawing.Size Size
		{
			get
			{
				return base.Size;
			}
			// OnResize also reallocates the buffer, so a size set through a Control reference, Width,
			// Height, docking or anchoring reaches it too.
			set
			{
				base.Size = value;
				this.buffer = new Bitmap(Math.Max(value.Width, 1), Math.Max(value.Height, 1));
			}
		}

		protected override void OnResize (EventArgs e)
		{
			base.OnResize(e);
			this.buffer = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));
		}

		public event AnimationFinishedEventHandler AnimFinished
		{
			add
			{
				lock(this)
				{
					this.animFinished += value;
				}
			}
			remove
			{
				lock(this)
				{
					this.animFinished -= value;
				}
			}
		}

		
		public void Start()
		{
			if(this.filmStripImage == null)
				return;
			// Clearing the flag makes the tick handler loop forever instead of counting down
			// toward endFrame.
			this.numItterationsSet = false;
			this.timer.Enabled= true;
		}

		
		public void Run(int itterations, int startFrame, int endFrame)
		{
			if (this.filmStripImage == null)
				return;
			this.currentFrame = startFrame;
			this.endFrame = endFrame;
			// The count is in ticks, one full pass per iteration. With 4 frames, Run(2, 0, 3)
			// counts down over 8 ticks, and the timer then stops on the next tick that lands on
			// frame 3.
			this.itterations = itterations * numberOfFrames;
			this.numItterationsSet = true;
			this.timer.Enabled= true;
		}

		public void Stop()
		{
			this.timer.Enabled   = false;
		}

		
		/// <summary>
		/// Turns the timer back on without touching the frame, the countdown or the loop flag, so a
		/// Run paused by Stop carries on where it left off.
		/// </summary>
		public void Reusme()
		{
			if (this.filmStripImage == null)
				return;
			this.timer.Enabled= true;
		}

		public System.Drawing.Image BackImage
		{
			set
			{
				this.backGroundImage = value;
			}
		}


		private void Paint(Graphics graphics)
		{
			lock(this)
			{
				Graphics g = Graphics.FromImage(this.buffer);
				if(this.backGroundImage!=null)
				{
					g.DrawImage(this.backGroundImage,
						new Rectangle(0, 0, buffer.Width, buffer.Height), 
						0, 
						0, 
						this.backGroundImage.Width,
						this.backGroundImage.Height,
						GraphicsUnit.Pixel,
						this.imageAttr);
				}
				// The source rectangle is the current frame's column, starting
				// currentFrame*frameWidth pixels from the left and scaled to fill the whole
				// buffer.
				if(this.filmStripImage!=null)
				{
					g.DrawImage(this.filmStripImage,
						new Rectangle(0, 0, buffer.Width, buffer.Height), 
						this.currentFrame*this.frameWidth,
						0, 
						this.frameWidth,
						this.filmStripImage.Height,
						GraphicsUnit.Pixel,
						this.imageAttr);
				}
				g.Dispose();
				graphics.DrawImage(this.buffer,
					0, 
					0, 
					new Rectangle(0,0, buffer.Width, buffer.Height), 
					GraphicsUnit.Pixel);
			}
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			this.Paint (e.Graphics);
		}


		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// With a film strip loaded, the background erase is skipped, since Paint copies the
			// full buffer over the client area.
			if(this.filmStripImage==null)
				base.OnPaintBackground(e);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// The frame moves forward before the countdown check, so the endFrame comparison sees
			// the frame about to be shown. After the last frame it wraps to 0.
			if (this.currentFrame >= numberOfFrames-1)
				this.currentFrame = 0;
			else
				this.currentFrame++;
			if(this.numItterationsSet)
			{
				if(this.itterations >0)
					this.itterations--;
				else if(this.currentFrame == this.endFrame)
				{
					this.timer.Enabled= false;
					if(this.animFinished != null)
						this.animFinished(this, new EventArgs());
				}
			}
			this.Invalidate();
		}
	}
}
