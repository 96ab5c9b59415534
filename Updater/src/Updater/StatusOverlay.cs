namespace Updater {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Automation;
    using System.Windows.Forms;
    using App.Text;

    sealed class Skin {
        internal const int BlurRadius = 9;

        internal readonly string ThemeName;
        internal readonly string DisplayName;
        internal readonly Color TintColor;
        internal readonly Color KeyColor;
        internal readonly float ScaleFactor;
        internal Rectangle SourceBounds;
        internal Bitmap Image;
        internal Bitmap BlurredImage;
        internal float PivotX;

        internal bool HasKeyColor() {
            return !KeyColor.IsEmpty;
        }

        internal Skin(string themeName, string displayName, Color tintColor,
            float scaleFactor) {
            ThemeName = themeName;
            this.DisplayName = displayName;
            TintColor = tintColor;
            ScaleFactor = scaleFactor;
        }

        internal Skin(string themeName, string displayName, int keyColorRgb,
            int tintColorRgb)
            : this(themeName, displayName, Color.FromArgb(-16777216 | tintColorRgb), 92f) {
            KeyColor = Color.FromArgb(-16777216 | keyColorRgb);
        }

        internal void BuildBlurredImage(Color color) {
            int width = (int) Math.Round(Math.Min(96.0, 92.0 * Image.Width / Image.Height));
            int height = (int) Math.Round(width * (double) Image.Height / Image.Width);
            int bitmapWidth = width + 2 * BlurRadius;
            int bitmapHeight = height + 2 * BlurRadius;

            double[] weights = new double[2 * BlurRadius + 1];
            double weightSum = 0;
            for (int i = -BlurRadius; i <= BlurRadius; i++) {
                double weight = Math.Exp(-i * i / 20.480000000000004);
                weights[i + BlurRadius] = weight;
                weightSum += weight;
            }

            for (int i = 0; i < weights.Length; i++) {
                weights[i] /= weightSum;
            }

            byte[,] alpha = new byte[bitmapHeight, bitmapWidth];
            using (Bitmap bitmap = new Bitmap(bitmapWidth, bitmapHeight)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(Image, new Rectangle(BlurRadius, BlurRadius, width, height));
                }

                for (int i = 0; i < bitmapHeight; i++) {
                    for (int j = 0; j < bitmapWidth; j++) {
                        alpha[i, j] = bitmap.GetPixel(j, i).A;
                    }
                }
            }

            double[,] rowConvolution = new double[bitmapHeight, bitmapWidth];
            for (int i = 0; i < bitmapHeight; i++) {
                for (int j = 0; j < bitmapWidth; j++) {
                    for (int k = Math.Max(-BlurRadius, -j); k <= Math.Min(BlurRadius, bitmapWidth - 1 - j); k++) {
                        rowConvolution[i, j] += alpha[i, j + k] * weights[k + BlurRadius];
                    }
                }
            }

            BlurredImage = new Bitmap(bitmapWidth, bitmapHeight, PixelFormat.Format32bppArgb);
            for (int i = 0; i < bitmapHeight; i++) {
                for (int j = 0; j < bitmapWidth; j++) {
                    double convolution = 0;
                    for (int k = Math.Max(-BlurRadius, -i); k <= Math.Min(BlurRadius, bitmapHeight - 1 - i); k++) {
                        convolution += rowConvolution[i + k, j] * weights[k + BlurRadius];
                    }

                    BlurredImage.SetPixel(j, i, Color.FromArgb((int) Math.Round(convolution * color.A / 255), color));
                }
            }
        }
    }

    sealed class SkinPlacement {
        private readonly Skin skin;
        private readonly PointF[] corners;
        internal readonly float scale;
        internal readonly RectangleF bounds;

        private static readonly float CosAngle = (float) Math.Cos(26.0 * Math.PI / 180);
        private static readonly float SinAngle = (float) Math.Sin(26.0 * Math.PI / 180);

        internal SkinPlacement(Skin skin, RectangleF area, Size clientSize) {
            this.skin = skin;
            float radius = area.Width / 2;
            float rimOffset = radius * (float) Math.Sqrt(0.5);
            float rimX = area.X + radius + rimOffset;
            float rimY = area.Y + radius - rimOffset;
            Rectangle crop = skin.SourceBounds;
            float pivotInCropX =
                skin.PivotX
                - crop.X;
            float pivotInCropY = crop.Height * (1 - 10.0f / skin.ScaleFactor);
            float originOffsetX = -CosAngle * pivotInCropX + SinAngle * pivotInCropY;
            float originOffsetY = -SinAngle * pivotInCropX - CosAngle * pivotInCropY;
            float leftExtent = originOffsetX - SinAngle * crop.Height;
            float rightExtent = originOffsetX + CosAngle * crop.Width;
            float topExtent = originOffsetY;
            float bottomExtent = originOffsetY + SinAngle * crop.Width + CosAngle * crop.Height;
            float preferredScale = area.Width / 171.6f * skin.ScaleFactor / crop.Height;
            scale = Math.Max(
                0.001f,
                Math.Min(
                    preferredScale,
                    Math.Min(
                        Math.Min((rimX - 1) / -leftExtent, (clientSize.Width - 1 - rimX) / rightExtent),
                        Math.Min((rimY - 1) / -topExtent, (clientSize.Height - 1 - rimY) / bottomExtent)
                    )
                )
            );
            PointF origin = new PointF(rimX + originOffsetX * scale, rimY + originOffsetY * scale);
            corners = new PointF[3];
            corners[0] = origin;
            corners[1] = new PointF(origin.X + CosAngle * crop.Width * scale, origin.Y + SinAngle * crop.Width * scale);
            corners[2] = new PointF(origin.X - SinAngle * crop.Height * scale, origin.Y + CosAngle * crop.Height * scale);
            bounds = RectangleF.FromLTRB(
                rimX + leftExtent * scale, rimY + topExtent * scale,
                rimX + rightExtent * scale, rimY + bottomExtent * scale
            );
        }

        internal void Draw(Graphics graphics) {
            graphics.DrawImage(skin.Image, corners, skin.SourceBounds, GraphicsUnit.Pixel);
        }

        internal bool HitTest(Point point) {
            if (!bounds.Contains(point)) {
                return false;
            }

            float visualX = (point.X + 0.5f - corners[0].X) / scale;
            float visualY = (point.Y + 0.5f - corners[0].Y) / scale;

            int bitmapX = (int) Math.Floor(CosAngle * visualX + SinAngle * visualY);
            int bitmapY = (int) Math.Floor(-SinAngle * visualX + CosAngle * visualY);

            Rectangle crop = skin.SourceBounds;
            return bitmapX >= 0 && bitmapY >= 0 && bitmapX < crop.Width && bitmapY < crop.Height
                   && skin.Image.GetPixel(crop.X + bitmapX, crop.Y + bitmapY).A >= 24;
        }
    }

    static class SkinCatalog {
        internal static readonly Skin[] Skins = {
            new Skin(StringTable.Ms(), StringTable.Km(), 14609404, 2505300),
            new Skin(StringTable.MT(), StringTable.KP(), 16245455, 5320480),
        };

        static SkinCatalog() {
            foreach (Skin skin in Skins) {
                skin.Image = LoadBitmap(StringTable.Mt() + skin.ThemeName + StringTable.MU());

                if (skin.ThemeName == StringTable.Ms()) {
                    skin.BuildBlurredImage(Color.FromArgb(182, 122, 158, 207));
                }

                if (skin.ThemeName == StringTable.MT()) {
                    skin.BuildBlurredImage(Color.FromArgb(150, 231, 159, 109));
                }

                skin.SourceBounds = new Rectangle(Point.Empty, skin.Image.Size);
                skin.PivotX = skin.Image.Width / 2f;
            }
        }

        internal static string GetSettingsPath() {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LazyString17(), StringTable.Mu()
            );
        }

        private static Bitmap LoadBitmap(string resource) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                if (stream == null) {
                    throw new InvalidOperationException(StringTable.MV());
                }

                using (Bitmap original = new Bitmap(stream))
                    return original.Clone(new Rectangle(0, 0, original.Width, original.Height),
                        PixelFormat.Format32bppArgb);
            }
        }

        internal static Skin LoadSelectedSkin(string filePath) {
            try {
                string themeName = File.ReadAllText(filePath).Trim();
                foreach (Skin skin in Skins) {
                    if (skin.ThemeName == themeName) {
                        return skin;
                    }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }

            return Skins[0];
        }

        internal static void SaveSelectedSkin(Skin skin, string filePath) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, skin.ThemeName);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    sealed class WindowOverlay : IDisposable {
        private readonly Form form;
        private readonly OpacityCanvas canvas;
        private readonly Control linkedControl;
        private bool disposed;
        private bool rendering;
        private bool renderPending;
        private bool regionFallback;

        internal bool UsesRegionFallback() {
            return regionFallback;
        }

        internal WindowOverlay(Form form, OpacityCanvas canvas, Control linkedControl) {
            this.form = form;
            this.canvas = canvas;
            this.linkedControl = linkedControl;
            form.HandleCreated += OnHandleCreated;
            form.Shown += OnFormChanged;
            form.VisibleChanged += OnFormChanged;
            form.Resize += OnFormChanged;
            canvas.Invalidated += OnInvalidated;
            linkedControl.Invalidated += OnInvalidated;
            canvas.AddMovedHandler(OnCanvasMoved);
        }

        void OnHandleCreated(object sender, EventArgs args) {
            NativeMethods.SetLayered(form.Handle, !regionFallback);
            ScheduleRender();
        }

        void OnFormChanged(object sender, EventArgs args) {
            ScheduleRender();
        }

        void OnInvalidated(object sender, InvalidateEventArgs args) {
            ScheduleRender();
        }

        private void ScheduleRender() {
            if (disposed || renderPending || rendering || !form.IsHandleCreated || !form.Visible ||
                form.WindowState != FormWindowState.Normal) {
                return;
            }

            renderPending = true;
            try {
                form.BeginInvoke((Action) delegate {
                    renderPending = false;
                    Render();
                });
            } catch (InvalidOperationException) {
                renderPending = false;
            }
        }

        internal Bitmap RenderSnapshot() {
            Bitmap bitmap = new Bitmap(canvas.Width, canvas.Height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.Transparent);
                canvas.Draw(graphics);
            }

            return bitmap;
        }

        private void Render() {
            if (disposed || rendering || !form.Visible || form.WindowState != FormWindowState.Normal) {
                return;
            }

            rendering = true;
            try {
                using (Bitmap bitmap = RenderSnapshot()) {
                    if (regionFallback) {
                        ApplyRegion(bitmap);
                    }
                    else {
                        try {
                            NativeMethods.SetLayered(form.Handle, true);
                            NativeMethods.UpdateLayeredBitmap(form.Handle, form.Location, bitmap);
                        } catch (Win32Exception) {
                            FallBackToRegion(bitmap);
                        }
                    }
                }
            }
            finally {
                rendering = false;
            }
        }

        private void FallBackToRegion(Bitmap bitmap) {
            regionFallback = true;
            NativeMethods.SetLayered(form.Handle, false);
            ApplyRegion(bitmap);
        }

        private void ApplyRegion(Bitmap bitmap) {
            BitmapData data =
                bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppPArgb);
            using (GraphicsPath path = new GraphicsPath()) {
                int stride;
                byte[] pixels;
                try {
                    stride = Math.Abs(data.Stride);
                    pixels = new byte[stride * bitmap.Height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                    for (int y = 0; y < bitmap.Height; y++) {
                        int rowStart = data.Stride >= 0 ? y : bitmap.Height - 1 - y;
                        int xStart = -1;
                        for (int x = 0; x <= bitmap.Width; x++) {
                            bool isOpaque = x < bitmap.Width && pixels[rowStart * stride + x * 4 + 3] >= 128;
                            if (isOpaque && xStart < 0) {
                                xStart = x;
                            }
                            else if (!isOpaque && xStart >= 0) {
                                path.AddRectangle(new Rectangle(xStart, y, x - xStart, 1));
                                xStart = -1;
                            }
                        }
                    }
                }
                finally {
                    bitmap.UnlockBits(data);
                }

                Region oldRegion = form.Region;
                form.Region = new Region(path);
                if (oldRegion != null) {
                    oldRegion.Dispose();
                }
            }

            form.Invalidate();
        }

        private void OnCanvasMoved(Point point) {
            if (disposed || !form.Visible || form.WindowState != FormWindowState.Normal) {
                return;
            }

            form.Location = point;
        }

        internal bool HandleNcHitTest(ref Message message) {
            if (message.Msg != 0x84) {
                return false;
            }

            long coords = message.LParam.ToInt64();
            Point screen = new Point((short) (coords & 0xFFFF), (short) (coords >> 16 & 0xFFFF));
            Point client = canvas.PointToClient(screen);
            message.Result = new IntPtr(canvas.HitTest(client) ? 0x1 /* HTCLIENT */ : -0x1 /* HTTRANSPARENT */);

            return true;
        }

        public void Dispose() {
            if (disposed) {
                return;
            }

            disposed = true;

            form.HandleCreated -= OnHandleCreated;
            form.Shown -= OnFormChanged;
            form.VisibleChanged -= OnFormChanged;
            form.Resize -= OnFormChanged;
            canvas.Invalidated -= OnInvalidated;
            linkedControl.Invalidated -= OnInvalidated;
            canvas.RemoveMovedHandler(OnCanvasMoved);
        }
    }

    static class NativeMethods {
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hgdiobj);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref NativePoint pptDst,
            ref NativeSize psize, IntPtr hdcSrc,
            ref NativePoint pptSrc,
            int crKey, ref BlendFunction pblend, int dwFlags);

        private const int
            GwlExStyle = -0x14; // GWL_EXSTYLE

        private const int
            WsExLayered = 0x80000; // WS_EX_LAYERED from https://learn.microsoft.com/en-us/windows/win32/winmsg/extended-window-styles

        internal static void SetLayered(IntPtr handle, bool on) {
            long previous = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
            long desired = on ? previous | WsExLayered : previous & ~WsExLayered;
            if (previous != desired) {
                SetWindowLongPtr(handle, GwlExStyle, new IntPtr(desired));
            }
        }

        internal static void UpdateLayeredBitmap(IntPtr handle, Point location, Bitmap bitmap) {
            IntPtr screenDC = GetDC(IntPtr.Zero);
            IntPtr compatibleDC = IntPtr.Zero;
            IntPtr bitmapHandle = IntPtr.Zero;
            IntPtr previous = IntPtr.Zero;
            try {
                compatibleDC = CreateCompatibleDC(screenDC);
                bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
                if (compatibleDC == IntPtr.Zero || bitmapHandle == IntPtr.Zero) {
                    throw new Win32Exception();
                }

                previous = SelectObject(compatibleDC, bitmapHandle);

                NativePoint destination = new NativePoint(location.X, location.Y);
                NativePoint source = new NativePoint(0, 0);
                NativeSize size = new NativeSize(bitmap.Width, bitmap.Height);
                BlendFunction blend = new BlendFunction {
                    BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = byte.MaxValue,
                    AlphaFormat = 1 // per-pixel alpha
                };
                if (!UpdateLayeredWindow(handle, screenDC, ref destination, ref size, compatibleDC, ref source, 0, ref blend,
                        2 /* ULW_ALPHA */)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally {
                if (previous != IntPtr.Zero && compatibleDC != IntPtr.Zero) {
                    SelectObject(compatibleDC, previous);
                }

                if (bitmapHandle != IntPtr.Zero) {
                    DeleteObject(bitmapHandle);
                }

                if (compatibleDC != IntPtr.Zero) {
                    DeleteDC(compatibleDC);
                }

                if (screenDC != IntPtr.Zero) {
                    ReleaseDC(IntPtr.Zero, screenDC);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint {
            internal int X, Y;

            internal NativePoint(int x, int y) {
                X = x;
                Y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize {
            internal int Width, Height;

            internal NativeSize(int width, int height) {
                Width = width;
                Height = height;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BlendFunction {
            internal byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }
    }

    sealed class SliderReading {
        public double Percent;
        public double Current;
        public double Minimum;
        public double Maximum;
        public string Error;

        public bool IsSuccess() {
            return Error == null;
        }
    }

    static class ValueScale {
        public static double ValueFromPercent(double percent, double min, double max) {
            max = Math.Max(min, Math.Min(100, max));
            double relAmount = 1 - Math.Max(0, Math.Min(100, percent)) / 100;
            return min + (max - min) * relAmount;
        }

        public static double PercentFromValue(double value, double min, double max) {
            max = Math.Max(min, Math.Min(100, max));
            if (max <= min) {
                return 0;
            }

            double relativeValue = Math.Max(0, Math.Min(1, (value - min) / (max - min)));
            return 100 * (1 - relativeValue);
        }
    }
}
