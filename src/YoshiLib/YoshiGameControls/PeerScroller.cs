namespace YoshiLib.YoshiGameControls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class PeerScroller : Panel 
    {
        private int maxVal = 0;
        private int currentValue = 0;
        private int largeChange = 0;

        private Bitmap buffer = null;

        private Rectangle scroller;

        private bool draggingScroller = false;

        public PeerScroller()
            : base() {
        }

        /// <summary>
        /// Hides Control.Hide only for calls made through a PeerScroller reference.
        /// </summary>
        public new void Hide(){
            Visible = false;
        }

        private EventHandler valueChanged;

        public event EventHandler ValueChanged
        {
            add
            {
                this.valueChanged += value;
            }
            remove
            {
                this.valueChanged -= value;
            }
        }

        public int Value
        {
            get { return this.currentValue; }
            set
            {
                // An unchanged value returns early, so listeners are not notified and nothing is
                // redrawn.
                if (value == this.currentValue)
                    return;

                this.currentValue = value;

                // update the scroller
                this.UpdateScroller();

                // raise the event
                if (this.valueChanged != null)
                    this.valueChanged(this, new EventArgs());
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // The buffer is made again when the control has been resized since it was made.
            if (buffer == null || buffer.Size != this.Size) {
                if (buffer != null)
                    buffer.Dispose();
                buffer = new Bitmap(this.Width, this.Height);
            }
            using (Graphics graphics = Graphics.FromImage(buffer))
            using (SolidBrush brush = new SolidBrush(Color.Red))
            using (Pen pen = new Pen(Color.Black)) {
                graphics.Clear(BackColor);
                graphics.FillRectangle(brush, scroller);
                graphics.DrawRectangle(pen, scroller);
            }
            e.Graphics.DrawImage(buffer, 0, 0);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Left empty because OnPaint clears the whole buffer with BackColor and draws it over
            // everything.
            return;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Edges count as inside; a drag starts only when the press lands on the thumb.
            if (scroller.X <= e.X
                && scroller.X + scroller.Width >= e.X
                && scroller.Y <= e.Y
                && scroller.Y + scroller.Height >= e.Y)
            {
                this.draggingScroller = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Drag positions outside the control's height are ignored, so Value only follows the
            // pointer while it is over the control.
            if (this.draggingScroller && e.Y >= 0 && e.Y <= Height)
            {
                // Integer division: with Height 200 and Maximum 10, step is 20, so a pointer at Y
                // 145 gives Value 7 and Y 200 gives 10. If Maximum exceeds Height, step is 0 and
                // dragging changes nothing. As the step is rounded down, Value stops at Maximum:
                // Height 199 and Maximum 100 give step 1, and Y 150 gives 100.
                int step = this.Maximum > 0 ? Height / this.Maximum : 0;
                if (step > 0)
                    this.Value = Math.Min(e.Y / step, this.Maximum);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any release ends the drag, wherever the press started.
            this.draggingScroller = false;
        }

        /// <summary>
        /// Gets/Sets the bounds of this control
        /// </summary>
        public new Rectangle Bounds
        {
            get
            {
                // return the bounds
                return new Rectangle(this.Location.X, this.Location.Y, this.Size.Width, this.Size.Height);
            }
            set
            {
                // set the bounds
                this.Location = new Point(value.X, value.Y);
                this.Size = new Size(value.Width, value.Height);

                // refresh
                this.Refresh();
            }
        }

        /// <summary>
        /// gets/sets the Maximum value of the scrollbar
        /// </summary>
        public int Maximum
        {
            get { return this.maxVal; }
            set { this.maxVal = value; }
        }

        /// <summary>
        /// gets/sets the largeChange
        /// </summary>
        public int LargeChange
        {
            get { return this.largeChange; }
            set { this.largeChange = value; }
        }
    }
}
