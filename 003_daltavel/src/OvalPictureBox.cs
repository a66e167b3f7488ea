/*
 * A picture box clipped to a rounded rectangle that lights up on hover and can pulse its
 * background. A WinForms timer ticking every 70 ms drives the pulse. Each tick moves the shared
 * smooth value up or down by 0.1 and blends HoverColor over DefaultColor by that amount.
 * startPulse and stopPulse run and halt that timer. While the timer runs, the hover and leave
 * handlers leave the colour alone so the pulse is not overwritten. The clip region is rebuilt on
 * every resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace daltavel
{
    class OvalPictureBox : System.Windows.Forms.PictureBox
    {

        private Color HoverColor = Color.LightGray;
        private Color DefaultColor = Color.Transparent;


        public string Message;

        System.Windows.Forms.Timer timer;
        /// <summary>
        /// Blend weight for the pulse; it starts at 0 and stopPulse does not reset it, so a
        /// restarted pulse continues from its last value.
        /// </summary>
        double smooth;
        bool enablePulse;
        /// <summary>
        /// True while the pulse is fading back toward DefaultColor.
        /// </summary>
        bool inverse;
        public bool Hoovered { get; private set; }

        public OvalPictureBox()
        {
            enablePulse = false;
            Hoovered = false;
            timer = new System.Windows.Forms.Timer();
            // The timer is created stopped; only startPulse runs it.
            timer.Enabled = false;
            timer.Interval = 70;
            timer.Tick += new EventHandler(timer_tick);
        }

        /// <summary>
        /// Linear mix per channel, expecting amount between 0 and 1: 1 gives color and 0 gives
        /// backColor. Alpha is dropped, so the result is opaque; LightGray (211) over Transparent,
        /// whose channels are 255, at 0.5 gives 233 per channel.
        /// </summary>
        public static Color Blend(Color color, Color backColor, double amount)
        {
            byte r = (byte)((color.R * amount) + backColor.R * (1 - amount));
            byte g = (byte)((color.G * amount) + backColor.G * (1 - amount));
            byte b = (byte)((color.B * amount) + backColor.B * (1 - amount));
            return Color.FromArgb(r, g, b);
        }

        private void timer_tick(object sender, EventArgs e)
        {
            // Direction flips with hysteresis: smooth climbs by 0.1 until it passes 0.6, then
            // falls until it is at or below 0.2, so the grey swings between faint and stronger.
            if (smooth > 0.6)
            {
                inverse = true;
            }
            else if (smooth <= 0.2)
            {
                inverse = false;
            }

            if (!inverse)
            {
                smooth = smooth + 0.1;
            }
            else
            {
                smooth = smooth - 0.1;
            }
            this.BackColor = Blend(HoverColor, DefaultColor, smooth);
            this.Refresh();
        }

        public void startPulse()
        {
            timer.Start();
            enablePulse = true;
        }

        public void stopPulse()
        {
            // The colour is restored only if startPulse ran, so calling this while idle keeps any
            // hover colour.
            if (enablePulse)
            {
                timer.Stop();
                this.BackColor = DefaultColor;
                enablePulse = false;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            Rectangle bounds = new Rectangle(0, 0, this.Width, this.Height);
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();

            int CornerRadius = 10;

            // Each arc sits in a 10 by 10 box at one corner, going clockwise from the top-left,
            // and the path joins them into a rounded rectangle.
            path.AddArc(bounds.X, bounds.Y, CornerRadius, CornerRadius, 180, 90);
            path.AddArc(bounds.X + bounds.Width - CornerRadius, bounds.Y, CornerRadius, CornerRadius, 270, 90);
            path.AddArc(bounds.X + bounds.Width - CornerRadius, bounds.Y + bounds.Height - CornerRadius, CornerRadius, CornerRadius, 0, 90);
            path.AddArc(bounds.X, bounds.Y + bounds.Height - CornerRadius, CornerRadius, CornerRadius, 90, 90);
            // The old region is kept so it can be disposed once the new one is in place.
            Region replaced = this.Region;
            this.Region = new Region(path);
            path.Dispose();
            if (replaced != null) replaced.Dispose();
        }

        protected override void OnMouseHover(EventArgs e)
        {
            Hoovered = true;
            // Hoovered is set before this check, so it still tracks the pointer during a pulse;
            // returning early also skips base, so MouseHover subscribers are not notified then.
            if (timer.Enabled || this.Enabled == false) //pulsate is enabled or element is disabled
                return;
            this.BackColor = HoverColor;
            this.Cursor = Cursors.Hand;
            this.Refresh();
            base.OnMouseHover(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Hoovered = false;
            if (timer.Enabled || this.Enabled == false) //pulsate is enabled or element is disabled
                return;
            this.BackColor = DefaultColor;
            this.Cursor = Cursors.Default;
            this.Refresh();
            base.OnMouseLeave(e);
        }

        #region Vom Designer generiert
        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            this.Cursor = Cursors.Default;

            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
