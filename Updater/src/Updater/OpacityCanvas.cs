using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// The whole face of the window, drawn by Draw(Graphics) so WindowOverlay can render it as one
    /// per-pixel-alpha bitmap: a dial holding the key (the primary label's text, font and colour),
    /// its label and the status; the chosen skin perched on the dial's upper right with its blurred
    /// shadow; a panel with the opacity reading and a slider; and the drag link below. Everything
    /// else is transparent and, through HitTest(Point), lets clicks through. Moving the slider reports a
    /// percent (0-100, ValueScale's scale) to the opacity callback; dragging the link or the skin
    /// reports the window's new location to the moved handlers.
    /// </summary>
    internal sealed class OpacityCanvas : Control
    {
        private const float SkinAngle = 26f;
        private const int SliderInset = 14;

        private readonly Label primaryLabel;
        private readonly Label secondaryLabel;
        private readonly Font smallFont;
        private Action<double> opacityChanged;
        private Action<Point> moved;
        private LinkLabel dragLink;
        private Skin skin;
        private SliderReading reading;
        private string primaryText = string.Empty;
        private string secondaryText = string.Empty;
        private string statusText = string.Empty;
        private bool listening;
        private double sliderPercent = 100;
        private bool sliderHeld;
        private bool dragging;
        private Point dragOffset;

        internal OpacityCanvas(Label primary, Label secondary)
        {
            primaryLabel = primary;
            secondaryLabel = secondary;
            smallFont = new Font(secondary.Font.FontFamily, 8.25f);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        internal void SetOpacityHandler(Action<double> onOpacity)
        {
            opacityChanged = onOpacity;
        }

        internal void SetDragLink(LinkLabel link)
        {
            dragLink = link;
            link.MouseDown += (sender, e) => StartDrag(e.Button);
            link.MouseMove += (sender, e) => ContinueDrag();
            link.MouseUp += (sender, e) => dragging = false;
            Controls.Add(link);
            PerformLayout();
        }

        internal void ShowSkin(Skin image)
        {
            skin = image;
            Invalidate();
        }

        /// <summary>
        /// A successful reading moves the knob unless the user holds it; an error keeps the knob
        /// where it was and shows the error text instead of the percent.
        /// </summary>
        internal void ShowReading(SliderReading value)
        {
            reading = value;
            if (value.IsSuccess() && !sliderHeld)
            {
                sliderPercent = Math.Max(0, Math.Min(100, value.Percent));
            }
            Invalidate();
        }

        internal void ShowText(string primary, string secondary, string status, bool isListening)
        {
            if (primary == primaryText && secondary == secondaryText && status == statusText && isListening == listening)
            {
                return;
            }
            primaryText = primary ?? string.Empty;
            secondaryText = secondary ?? string.Empty;
            statusText = status ?? string.Empty;
            listening = isListening;
            Invalidate();
        }

        /// <summary>
        /// True while the user holds the slider, so live reads do not move the knob under them.
        /// </summary>
        internal bool IsSliderHeld()
        {
            return sliderHeld;
        }

        internal void AddMovedHandler(Action<Point> handler)
        {
            moved += handler;
        }

        internal void RemoveMovedHandler(Action<Point> handler)
        {
            moved -= handler;
        }

        /// <summary>
        /// Whether the point lies on something drawn: the dial, the slider panel, the link or an
        /// opaque pixel of the skin.
        /// </summary>
        internal bool HitTest(Point point)
        {
            RectangleF dial = DialBounds();
            float dx = point.X + 0.5f - (dial.X + dial.Width / 2), dy = point.Y + 0.5f - (dial.Y + dial.Height / 2);
            return dx * dx + dy * dy <= dial.Width * dial.Width / 4
                   || PanelBounds().Contains(point)
                   || (dragLink != null && dragLink.Bounds.Contains(point))
                   || (skin != null && Placement().HitTest(point));
        }

        /// <summary>
        /// The slider's percent at a horizontal position: 0 at the track's left end, 100 at its
        /// right end, whole numbers, clamped outside the track.
        /// </summary>
        internal int PercentAt(int x)
        {
            Rectangle panel = PanelBounds();
            int left = panel.Left + SliderInset, width = panel.Width - 2 * SliderInset;
            return (int)Math.Round(100.0 * Math.Max(0, Math.Min(width, x - left)) / width);
        }

        internal void Draw(Graphics graphics)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            RectangleF dial = DialBounds();
            Color ring = skin != null && skin.HasKeyColor() ? skin.KeyColor : Color.Gainsboro;
            using (Brush fill = new SolidBrush(Color.White))
            using (Pen pen = new Pen(listening && skin != null ? Color.FromArgb(160, skin.TintColor) : ring, 5f))
            {
                graphics.FillEllipse(fill, dial);
                graphics.DrawEllipse(pen, RectangleF.Inflate(dial, -2.5f, -2.5f));
            }
            float centerX = dial.X + dial.Width / 2, centerY = dial.Y + dial.Height / 2;
            DrawFitted(graphics, primaryText, primaryLabel.Font, primaryLabel.ForeColor, new RectangleF(dial.X + 10, centerY - 62, dial.Width - 20, 96));
            DrawFitted(graphics, secondaryText, secondaryLabel.Font, secondaryLabel.ForeColor, new RectangleF(dial.X + 14, centerY + 18, dial.Width - 28, 22));
            using (Brush brush = new SolidBrush(secondaryLabel.ForeColor))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                graphics.DrawString(statusText, smallFont, brush, new RectangleF(centerX - 50, centerY + 38, 100, 28), format);
            }
            if (skin != null)
            {
                SkinPlacement placement = Placement();
                DrawShadow(graphics, placement);
                placement.Draw(graphics);
            }
            DrawPanel(graphics);
            if (dragLink != null)
            {
                Rectangle link = dragLink.Bounds;
                using (GraphicsPath path = Pill(link))
                using (Brush back = new SolidBrush(dragLink.BackColor))
                using (Brush text = new SolidBrush(dragLink.LinkColor))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.FillPath(back, path);
                    graphics.DrawString(dragLink.Text, dragLink.Font, text, link, format);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (dragLink == null)
            {
                return;
            }
            int width = TextRenderer.MeasureText(dragLink.Text, dragLink.Font).Width + 16;
            dragLink.Bounds = new Rectangle((ClientSize.Width - width) / 2, ClientSize.Height - dragLink.Height, width, dragLink.Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (PanelBounds().Contains(e.Location))
            {
                sliderHeld = true;
                MoveSlider(e.X);
            }
            else if (skin != null && Placement().HitTest(e.Location))
            {
                StartDrag(e.Button);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (sliderHeld)
            {
                MoveSlider(e.X);
            }
            ContinueDrag();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            sliderHeld = false;
            dragging = false;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                smallFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sends the knob's percent only when it changes, so a held mouse does not repeat a value.
        /// </summary>
        private void MoveSlider(int x)
        {
            int percent = PercentAt(x);
            Invalidate();
            if (percent == sliderPercent)
            {
                return;
            }
            sliderPercent = percent;
            opacityChanged?.Invoke(percent);
        }

        private void StartDrag(MouseButtons button)
        {
            Form form = FindForm();
            if (button != MouseButtons.Left || form == null)
            {
                return;
            }
            dragging = true;
            dragOffset = new Point(MousePosition.X - form.Left, MousePosition.Y - form.Top);
        }

        private void ContinueDrag()
        {
            if (dragging)
            {
                moved?.Invoke(new Point(MousePosition.X - dragOffset.X, MousePosition.Y - dragOffset.Y));
            }
        }

        /// <summary>
        /// The dial: as large as fits above the panel, leaving room above and to the right for the skin.
        /// </summary>
        private RectangleF DialBounds()
        {
            Rectangle content = Content();
            float top = content.Top + 40;
            float size = Math.Max(20, Math.Min(content.Width - 84, PanelBounds().Top - 6 - top));
            return new RectangleF(content.Left + (content.Width - size) / 2, top, size, size);
        }

        private Rectangle PanelBounds()
        {
            Rectangle content = Content();
            return new Rectangle(content.Left + 16, content.Bottom - 36, content.Width - 32, 34);
        }

        private Rectangle Content()
        {
            return new Rectangle(Padding.Left, Padding.Top, ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical);
        }

        private SkinPlacement Placement()
        {
            return new SkinPlacement(skin, DialBounds(), ClientSize);
        }

        /// <summary>
        /// Draws the skin's blurred image under the skin, turned and scaled like it: the
        /// placement's bounds are the box around the turned skin, so their centre is the skin's.
        /// </summary>
        private void DrawShadow(Graphics graphics, SkinPlacement placement)
        {
            if (skin.BlurredImage == null)
            {
                return;
            }
            RectangleF bounds = placement.bounds;
            Size source = skin.SourceBounds.Size;
            Bitmap blurred = skin.BlurredImage;
            float width = blurred.Width * (float)source.Width / (blurred.Width - 2 * Skin.BlurRadius);
            float height = blurred.Height * (float)source.Height / (blurred.Height - 2 * Skin.BlurRadius);
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 + 2);
            graphics.RotateTransform(SkinAngle);
            graphics.ScaleTransform(placement.scale, placement.scale);
            graphics.DrawImage(blurred, new RectangleF(-width / 2, -height / 2, width, height));
            graphics.Restore(state);
        }

        /// <summary>
        /// The panel: the reading's percent (or its translated error, or the held knob's percent)
        /// above the slider track and knob.
        /// </summary>
        private void DrawPanel(Graphics graphics)
        {
            Rectangle panel = PanelBounds();
            Color accent = skin != null ? skin.TintColor : secondaryLabel.ForeColor;
            string text = sliderHeld || (reading != null && reading.IsSuccess())
                ? string.Format(CultureInfo.CurrentCulture, "{0:0}%", sliderHeld ? sliderPercent : reading.Percent)
                : reading == null ? string.Empty : Localizer.Translate(reading.Error);
            int left = panel.Left + SliderInset, right = panel.Right - SliderInset, y = panel.Top + 24;
            float knob = left + (float)(sliderPercent / 100 * (right - left));
            using (GraphicsPath path = Pill(panel))
            using (Brush back = new SolidBrush(Color.White))
            using (Pen border = new Pen(Color.Gainsboro))
            using (Brush textBrush = new SolidBrush(secondaryLabel.ForeColor))
            using (Pen track = new Pen(Color.Gainsboro, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen done = new Pen(accent, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Brush knobBrush = new SolidBrush(reading == null || reading.IsSuccess() || sliderHeld ? accent : Color.Silver))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                graphics.FillPath(back, path);
                graphics.DrawPath(border, path);
                graphics.DrawString(text, smallFont, textBrush, new RectangleF(panel.Left + 8, panel.Top + 3, panel.Width - 16, 16), format);
                graphics.DrawLine(track, left, y, right, y);
                graphics.DrawLine(done, left, y, knob, y);
                graphics.FillEllipse(knobBrush, knob - 6, y - 6, 12, 12);
            }
        }

        /// <summary>
        /// Draws centred text, shrinking the font when the text is wider than the box.
        /// </summary>
        private static void DrawFitted(Graphics graphics, string text, Font font, Color color, RectangleF box)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            float width = graphics.MeasureString(text, font).Width;
            using (Font fitted = width > box.Width ? new Font(font.FontFamily, Math.Max(6f, font.Size * box.Width / width), font.Style) : (Font)font.Clone())
            using (Brush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            {
                graphics.DrawString(text, fitted, brush, box, format);
            }
        }

        private static GraphicsPath Pill(Rectangle bounds)
        {
            int diameter = Math.Min(bounds.Height, 18);
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
