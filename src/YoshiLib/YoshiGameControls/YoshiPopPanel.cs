/*
 * Shows a small card for one discovered yoshi or plantation: its generated name, the time of its
 * last update, a row of five wanted-food images, a pin icon when it is pinned and, when the caller
 * allows a visit, a Visit button. The constructor copies everything it needs from the APObject
 * into fields, so later changes to that object do not reach the card. Painting reads only those
 * copied fields. A click on the Visit button is passed on through YoshiConnectButtonClicked.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using YoshiLib.Animation;
using YoshiLib.UI;

namespace YoshiLib.YoshiGameControls
{
    /// <summary>
    /// A Pop-up panel which displays info about a discovered yoshi or plantation
    /// </summary>
    public class YoshiPopPanel : Panel
    {
        const int BASKET_SIZE = 5;
        /// <summary>
        /// Layout in pixels: the wants row sits at y 35 and is 19 high; the Visit button sits at y
        /// 57, is 30 high and is inset 5 pixels from each side.
        /// </summary>
        const int BASKET_Y = 35;
        const int BASKET_HEIGHT = 19;
        const int CONNECT_BUFFER = 5;
        const int CONNECT_Y = 57;
        const int CONNECT_HEIGHT = 30;

        const float NAME_X = 2;
        const float NAME_Y = 2;
        const float UPDATE_X = 2;
        const float UPDATE_Y = 18;

        const int PIN_X = 2;
        const int PIN_Y = 57;
        const int PIN_WIDTH = 15;
        const int PIN_HEIGHT = 15;
            
        private string[] yoshiWants = new string[BASKET_SIZE];

        /// <summary>
        /// Null until something subscribes; connectButton_Click checks it before calling.
        /// </summary>
        private YoshiConnectButtonClicked connectButtonClickedHandler;
        
        private string name;
        private bool canVisit, pinned;
        private DateTime lastUpdate;

        private ImageAttributes defaultImageAttributes = new ImageAttributes();
        private Font textFont = new Font("Arial", 10, FontStyle.Regular);
        private Brush textBrush = new SolidBrush(Color.Black);

        private ImageButton connectButton;

        public event YoshiConnectButtonClicked YoshiConnectButtonClicked
        {
            // Add and remove lock on the panel instance through Synchronized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                connectButtonClickedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                connectButtonClickedHandler -= value;
            }
        }

        /// <summary>
        /// Constructor: sets up yoshi/plantation info in panel
        /// </summary>
        public YoshiPopPanel(APObject ap, bool canVisit)
        {
            //copy object data to local variables
            for (int i = 0; i < ap.Wants.Length; i++)
                yoshiWants[i] = ap.Wants[i].ToString();
            // Pads the row with the "null" key. ap.Wants must not hold more than BASKET_SIZE
            // entries, or the copy above runs past the end of yoshiWants.
            for (int i = ap.Wants.Length; i < BASKET_SIZE; i++)
                yoshiWants[i] = "null";

            this.canVisit = canVisit;
            this.pinned = ap.Pinned;
            this.lastUpdate = ap.LastUpdate;
            this.name = YoshiNamer.getName(ap.Mac, ap.APType);

            //if we can visit, put up our "visit" button
            if (canVisit)
            {
                // Width is read here, during construction, so the button's width is fixed from the
                // panel's size at that moment. For a 150-pixel panel the button is 140 wide at x
                // 5.
                connectButton = new ImageButton();
                connectButton.Image = Images.GetImage("Visit");
                connectButton.Location = new Point(CONNECT_BUFFER, CONNECT_Y);
                connectButton.Size = new Size(Width - (CONNECT_BUFFER * 2), CONNECT_HEIGHT);
                connectButton.Click += new EventHandler(connectButton_Click);

                Controls.Add(connectButton);
            }

            //set color key attribute for transparency between bitmaps
            defaultImageAttributes.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);

        }
        
        /// <summary>
        /// paint our info in the panel
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears to the card colour, then draws the border at Width-1 and Height-1 so that the
            // one-pixel frame stays inside the panel.
            e.Graphics.Clear(Color.Wheat);
            //draw a border
            using (Pen pen = new Pen(Color.Black))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            //draw what we want
            drawWants(e.Graphics);

            //draw our name
            drawName(e.Graphics);

            //draw "pinned" if this is pinned
            if (pinned)
                drawPinned(e.Graphics);

            //draw time of last update
            drawTime(e.Graphics);

            base.OnPaint(e);
        }

        private void drawName(Graphics g)
        {
            g.DrawString(name, textFont, textBrush, NAME_X, NAME_Y);
        }

        private void drawPinned(Graphics g)
        {
            Image img = Images.GetImage("pin");
            g.DrawImage(img, 
                new Rectangle(PIN_X, PIN_Y, PIN_WIDTH, PIN_HEIGHT),
                0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);
        }

        private void drawTime(Graphics g)
        {
            // Builds the label by hand from the day, a three-letter month from the switch and the
            // short time; day 5 of month 3 becomes "5 Mar " followed by the time. A DateTime month
            // is always 1 to 12, so one of the cases always sets month.
            DateTime time = lastUpdate;
            string month = String.Empty;
            switch (time.Month)
            {
                case 1:
                    month = "Jan";
                    break;
                case 2:
                    month = "Feb";
                    break;
                case 3:
                    month = "Mar";
                    break;
                case 4:
                    month = "Apr";
                    break;
                case 5:
                    month = "May";
                    break;
                case 6:
                    month = "Jun";
                    break;
                case 7:
                    month = "Jul";
                    break;
                case 8:
                    month = "Aug";
                    break;
                case 9:
                    month = "Sep";
                    break;
                case 10:
                    month = "Oct";
                    break;
                case 11:
                    month = "Nov";
                    break;
                case 12:
                    month = "Dec";
                    break;
            }

            string timeString = time.Day + " " + month + " " + lastUpdate.ToShortTimeString();

            g.DrawString(timeString, textFont, textBrush, UPDATE_X, UPDATE_Y);
        }

        private void drawWants(Graphics g)
        {
            int xOffset = 0;

            for (int i = 0; i < BASKET_SIZE; i++)
            {
                // Each slot is Width / 5 wide. A 152-pixel panel gives 30-pixel slots at x 0, 30,
                // 60, 90 and 120, which leaves 2 pixels at the right unfilled.
                Image img = Images.GetImage(yoshiWants[i]);

                g.DrawImage(img,
                    new Rectangle(xOffset, BASKET_Y, Width / BASKET_SIZE, BASKET_HEIGHT),
                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);

                xOffset += Width / BASKET_SIZE;
            }
        }

        /// <summary>
        /// Passes the button click on as a notification with no parameters.
        /// </summary>
        private void connectButton_Click(object sender, EventArgs e)
        {
            if (connectButtonClickedHandler != null)
                connectButtonClickedHandler();
        }

    }
}
