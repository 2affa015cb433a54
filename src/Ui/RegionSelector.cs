/*
 * Lets the user drag a rectangle over a frozen screenshot and returns it in the image's pixel
 * coordinates. The window covers the whole virtual desktop and paints the bitmap stretched to fit,
 * a dim layer and a marquee. Mouse down starts a captured drag, and moving resizes the marquee
 * from the start point. Mouse up converts both corners to screen pixels, subtracts the caller's
 * origin and clamps them to the bitmap. A right click, Escape, or a result under 3 pixels on
 * either side closes with no result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SELTERO.Addin.Ui
{
    /// <summary>
    /// Fullscreen overlay showing a FROZEN screenshot; drag a rectangle to pick a region.
    /// Result is in image pixels, relative to the given virtual-screen origin and clamped to the image.
    /// </summary>
    public class RegionSelector : Window
    {
        /// <summary>
        /// The origin is subtracted from the screen pixel coordinates, so the result is relative to
        /// the top-left of the screenshot. The caller passes the screen position where the capture
        /// began.
        /// </summary>
        private readonly int _originX;       // virtual-screen origin (device px)
        private readonly int _originY;
        private readonly int _imgW;          // image dimensions (pixels)
        private readonly int _imgH;
        private readonly Canvas _canvas;
        private readonly Rectangle _marquee;
        /// <summary>
        /// Kept in window units. It is converted to screen pixels only on mouse up.
        /// </summary>
        private Point _startWin;
        private bool _dragging;

        /// <summary>Selected rectangle in image pixels, or null if cancelled.</summary>
        public Int32Rect? Result { get; private set; }

        public RegionSelector(BitmapSource frozen, int originX, int originY)
        {
            _originX = originX;
            _originY = originY;
            _imgW = frozen.PixelWidth;
            _imgH = frozen.PixelHeight;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF allows transparency only on a window with WindowStyle None, which is set just
            // above.
            AllowsTransparency = true;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Brushes.Transparent;
            Cursor = Cursors.Cross;

            // Cover the whole virtual desktop.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;

            _canvas = new Canvas();

            // Frozen background, sized exactly to the window (device-independent).
            var bg = new Image
            {
                Source = frozen,
                Stretch = Stretch.Fill,
                Width = Width,
                Height = Height,
            };
            _canvas.Children.Add(bg);

            // Dim overlay over the whole frozen image (semi-transparent black).
            var dim = new Rectangle
            {
                Width = Width,
                Height = Height,
                Fill = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)),
            };
            _canvas.Children.Add(dim);

            // Selection marquee.
            _marquee = new Rectangle
            {
                Stroke = Brushes.DeepSkyBlue,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(40, 0, 170, 255)),
                Visibility = Visibility.Collapsed,
            };
            _canvas.Children.Add(_marquee);

            Content = _canvas;

            MouseLeftButtonDown += OnDown;
            MouseMove += OnMove;
            MouseLeftButtonUp += OnUp;
            MouseRightButtonDown += (s, e) => Cancel();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Cancel(); };
        }

        /// <summary>Convenience: show modally and return the rect (or null if cancelled).</summary>
        public static Int32Rect? Select(BitmapSource frozen, int originX, int originY)
        {
            var dlg = new RegionSelector(frozen, originX, originY);
            // ShowDialog returns once OnUp or Cancel sets DialogResult. Closing the window any
            // other way gives false, and then null is returned.
            bool? ok = dlg.ShowDialog();
            return ok == true ? dlg.Result : null;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            _startWin = e.GetPosition(this);
            _dragging = true;
            Canvas.SetLeft(_marquee, _startWin.X);
            Canvas.SetTop(_marquee, _startWin.Y);
            _marquee.Width = 0;
            _marquee.Height = 0;
            _marquee.Visibility = Visibility.Visible;
            // Capture keeps move and up events arriving here until the drag ends.
            CaptureMouse();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var cur = e.GetPosition(this);
            // Taking the smaller coordinate of the two points as the corner lets the drag go up or
            // to the left.
            double x = Math.Min(cur.X, _startWin.X);
            double y = Math.Min(cur.Y, _startWin.Y);
            Canvas.SetLeft(_marquee, x);
            Canvas.SetTop(_marquee, y);
            _marquee.Width = Math.Abs(cur.X - _startWin.X);
            _marquee.Height = Math.Abs(cur.Y - _startWin.Y);
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();

            // Convert the window-space points to screen px, subtract origin, clamp to image.
            Point sa = PointToScreen(_startWin);
            Point sb = PointToScreen(e.GetPosition(this));

            // Example: origin (-1920, 0), with corners at screen (-1800, 100) and (-1700, 50),
            // gives x=120, y=50, x2=220, y2=100, and so the rect is (120, 50, 100, 50).
            int x = (int)Math.Round(Math.Min(sa.X, sb.X)) - _originX;
            int y = (int)Math.Round(Math.Min(sa.Y, sb.Y)) - _originY;
            int x2 = (int)Math.Round(Math.Max(sa.X, sb.X)) - _originX;
            int y2 = (int)Math.Round(Math.Max(sa.Y, sb.Y)) - _originY;

            // Each edge is clamped to 0 through the image size, so a drag partly outside the image
            // is trimmed to the overlap. A drag fully outside collapses to zero width or height.
            x = Math.Max(0, Math.Min(x, _imgW));
            y = Math.Max(0, Math.Min(y, _imgH));
            x2 = Math.Max(0, Math.Min(x2, _imgW));
            y2 = Math.Max(0, Math.Min(y2, _imgH));

            int w = x2 - x;
            int h = y2 - y;
            // A width or height under 3 pixels, including a plain click, counts as cancel.
            if (w < 3 || h < 3) { Cancel(); return; }   // tiny/accidental → cancel

            Result = new Int32Rect(x, y, w, h);
            // Setting DialogResult closes the modal window.
            DialogResult = true;
        }

        private void Cancel()
        {
            Result = null;
            DialogResult = false;
        }
    }
}
