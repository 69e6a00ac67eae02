/*
 * A custom-drawn slider holding a value from 0 to 1, with its fill drawn from the left end or from
 * the track's middle. Mouse down starts a drag, and each move maps the pointer X onto the track
 * through Value01. Value01 clamps the value, ignores tiny changes and raises ValueChanged.
 * SetValueSilent updates the value without raising the event. Painting picks light or dark colors
 * from the background's luminance.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Selectinator.UI
{
    public class CenterSlider : Drawable
    {
        public event EventHandler ValueChanged;

        private double _value;
        private bool _centered;
        private bool _dragging;
        private const float Pad = 9f;
        private const float TrackH = 4f;
        private const float ThumbR = 7f;

        public CenterSlider()
        {
            Height = 26;

            MinimumSize = new Size(80, 26);

            EnabledChanged += (s, e) => Invalidate();
        }

        public bool Centered
        {
            get => _centered;
            set { _centered = value; Invalidate(); }
        }

        public double Value01
        {
            get => _value;
            set
            {
                double v = Clamp(value);
                // Changes under 1e-9 count as no change, so repeated drag events at the same spot
                // neither repaint nor re-raise ValueChanged.
                if (Math.Abs(v - _value) < 1e-9) return;
                _value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetValueSilent(double v)
        {
            _value = Clamp(v);
            Invalidate();
        }

        private static double Clamp(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private float TrackLeft => Pad;
        /// <summary>
        /// Pad is removed on each side, and the floor of 1 keeps SetFromX from dividing by zero on
        /// very narrow controls.
        /// </summary>
        private float TrackW => Math.Max(1, Width - Pad * 2);
        private float MidY => Height / 2f;
        private float ThumbX => TrackLeft + (float)_value * TrackW;
        /// <summary>
        /// When centered, the fill starts at the midpoint, so a value of 0.25 fills leftward from
        /// the middle to the quarter mark.
        /// </summary>
        private float OriginX => _centered ? TrackLeft + TrackW / 2f : TrackLeft;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var bg = BackgroundColor.A > 0 ? BackgroundColor : SystemColors.Control;
            // Eto color channels run from 0 to 1, so this weighted luminance also runs from 0 to
            // 1.
            double lum = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
            bool dark = lum < 0.5;

            var border = dark ? Color.FromGrayscale(0.42f) : Color.FromGrayscale(0.72f);
            var thumbFill = Enabled
                ? (dark ? Color.FromGrayscale(0.95f) : Color.FromGrayscale(0.18f))
                : (dark ? Color.FromGrayscale(0.50f) : Color.FromGrayscale(0.55f));
            var thumbBorder = dark ? Color.FromGrayscale(0.15f) : Color.FromGrayscale(0.95f);
            var accent = Enabled ? SystemColors.Highlight : border;

            g.FillRectangle(border, TrackLeft, MidY - TrackH / 2, TrackW, TrackH);
            float fx0 = Math.Min(OriginX, ThumbX), fx1 = Math.Max(OriginX, ThumbX);
            if (Enabled && fx1 - fx0 > 0.75f)
                g.FillRectangle(accent, fx0, MidY - TrackH / 2, fx1 - fx0, TrackH);

            var r = new RectangleF(ThumbX - 2f, MidY - 9f, 4f, 18f);
            g.FillRectangle(thumbFill, r);
            using (var pen = new Pen(thumbBorder, 1f)) g.DrawRectangle(pen, r);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!Enabled) return;
            _dragging = true;
            SetFromX(e.Location.X);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging && Enabled) SetFromX(e.Location.X);
        }

        protected override void OnMouseUp(MouseEventArgs e) => _dragging = false;

        /// <summary>
        /// With Width 100, TrackW is 82, so x = 50 gives (50 - 9) / 82 = 0.5. Points outside the
        /// track clamp to 0 or 1.
        /// </summary>
        private void SetFromX(float x) => Value01 = (x - TrackLeft) / TrackW;
    }
}
