namespace YoshiLib.YoshiGameControls
{
    using System.Drawing;

    public partial class PeerScroller
    {
        /// <summary>
        /// Places the thumb one step (Height / Maximum) per value down the control, the step the
        /// drag in OnMouseMove reads back, and redraws.
        /// </summary>
        private void UpdateScroller()
        {
            int step = this.Maximum > 0 ? Height / this.Maximum : Height;
            this.scroller = new Rectangle(0, this.currentValue * step, Width - 1, step - 1);
            this.Invalidate();
        }
    }
}
