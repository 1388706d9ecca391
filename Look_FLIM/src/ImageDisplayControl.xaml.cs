/*
 * Shows one ImageTools Image in a WPF control, with intensity scaling, an optional histogram and
 * scale image, and a box cursor that reports a value and standard deviation under the mouse.
 * Setting Image, changing ScaleMin or ScaleMax, or calling AutoScale redraws the bitmap and
 * histogram and raises PropertyChanged for the dependent members. Redraw is throttled by a
 * one-shot 40 ms timer: a call made during the pause is remembered and replayed once on the UI
 * thread when the timer fires. The mouse handlers clamp the pointer, store it in MousePosition and
 * forward the event. Readers then get BoxCursorPoints in screen units and CursorPosition in image
 * pixels, with the display orientation undone.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;

using ImageTools;
using Image = ImageTools.Image;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for ImageDisplayControl.xaml
    /// </summary>
    public partial class ImageDisplayControl : UserControl, INotifyPropertyChanged
    {
        Image iImage;
        /// <summary>
        /// Set-only. Assigning an image notifies the name and scale members, then draws the bitmap
        /// (possibly deferred by the throttle) and the histogram.
        /// </summary>
        public Image Image
        {
            set
            {
                iImage = value;
                RaisePropertyChanged("ImageName");
                RaisePropertyChanged("ScaleMin");
                RaisePropertyChanged("ScaleMax");
                Redraw();
                DrawHistogram();
            }
        }

        #region Histogram

        /// <summary>
        /// Assigned from outside the control. While it is null, DrawHistogram does nothing.
        /// </summary>
        Canvas cHistogramCanvas;
        public Canvas HistogramCanvas { get { return cHistogramCanvas; } set { cHistogramCanvas = value; } }
        /// <summary>
        /// While null, DrawScale does nothing.
        /// </summary>
        System.Windows.Controls.Image iScaleImage;
        public System.Windows.Controls.Image ScaleImage { get { return iScaleImage; } set { iScaleImage = value; } }
        Brush histogramBrush;

        /// <summary>
        /// Null when no image is set, and setting it with no image is ignored. Otherwise the setter
        /// writes the image's scale limit and redraws both bitmap and histogram; ScaleMax works the
        /// same way.
        /// </summary>
        public double? ScaleMin
        {
            get { return (iImage != null) ? (double?)iImage.ScaleMin : null; }
            set 
            {
                if (iImage != null)
                {
                    iImage.ScaleMin = value.Value;
                    Redraw();
                    DrawHistogram();
                }
            }
        }
        public double? ScaleMax
        {
            get { return (iImage != null) ? (double?)iImage.ScaleMax : null; }
            set 
            {
                if (iImage != null)
                {
                    iImage.ScaleMax = value.Value;
                    Redraw();
                    DrawHistogram();
                }
            }
        }
        #endregion

        #region ImageArea overlay

        Timer updateTimer;
        /// <summary>
        /// bUpdatePaused is true from a render until the timer fires. bUpdatePending records that a
        /// Redraw call arrived in that window. Both are changed only on the UI thread, including
        /// from the timer callback.
        /// </summary>
        bool bUpdatePaused = false;
        bool bUpdatePending = false;

        #endregion

        /// <summary>
        /// Modulation Frequency of the image list the image belongs to. Null when no image is set
        /// </summary>
        public double? ModulationFrequency { 
            // Also expects the image to have a ParentList.
            get { return (iImage != null) ? iImage.ParentList.ModulationFrequency : null; }
        }
        /// <summary>
        /// This property and ImageType read straight through iImage, so they require an image to be
        /// set.
        /// </summary>
        public ImageListType ImageListType { get { return iImage.ParentList.ImageListType; } }

        public ImageType ImageType { get { return iImage.ImageType; } }

        public string ImageName { get { return (iImage == null)? "" : iImage.Name; } }

        bool bImageTitleVisible = false;
        public bool ImageTitleVisible { get { return bImageTitleVisible; } set { bImageTitleVisible = value; RaisePropertyChanged("ImageTitleVisible"); } }

        #region Image Cursor
        public int CursorSize { get; set; }
        public double CursorValue { get; set; }
        public double CursorStdDev { get; set; }
        /// <summary>
        /// Builds the cursor square in screen coordinates around the raw MousePosition, clipped to
        /// the displayed image. HalfWidth converts CursorSize from image pixels using the
        /// horizontal scale and is used for both axes. Example: CursorSize 3 on a 512-pixel image
        /// shown 1024 wide gives HalfWidth 6, so a mouse at (100, 4) yields the box from (94, 0) to
        /// (106, 10).
        /// </summary>
        public PointCollection BoxCursorPoints
        {
            get
            {
                if (iImage == null || !MousePosition.HasValue)
                    return null;
                Point pos = MousePosition.Value;
                PointCollection PointColl = new PointCollection();
                // Cursor half-width in screen coords
                double HalfWidth = CursorSize * image.ActualWidth / iImage.Width;
                double x_start = pos.X - HalfWidth < 0 ? 0 : pos.X - HalfWidth;
                double x_end = pos.X + HalfWidth > image.ActualWidth ? image.ActualWidth : pos.X + HalfWidth;
                double y_start = pos.Y - HalfWidth < 0 ? 0 : pos.Y - HalfWidth;
                double y_end = pos.Y + HalfWidth > image.ActualHeight ? image.ActualHeight : pos.Y + HalfWidth;

                PointColl.Add(new Point(x_start, y_start));
                PointColl.Add(new Point(x_end, y_start));
                PointColl.Add(new Point(x_end, y_end));
                PointColl.Add(new Point(x_start, y_end));
                return PointColl;
            }
        }
        bool bMouseInImage = false;
        /// <summary>
        /// Raises notifications for CursorColour, which depends on this flag, and for
        /// ImageTitleBackground.
        /// </summary>
        public bool MouseInImage { get { return bMouseInImage; } set { bMouseInImage = value; RaisePropertyChanged("ImageTitleBackground"); RaisePropertyChanged("CursorColour"); } }
        bool bCursorVisible = false;
        public bool CursorVisible { get { return bCursorVisible; } set { bCursorVisible = value; RaisePropertyChanged("CursorVisibility"); } }
        public Brush CursorColour { get { return MouseInImage ? Brushes.White : Brushes.Black; } }
        /// <summary>
        /// Visible when either flag is set. The mouse handlers set and clear both flags together.
        /// </summary>
        public Visibility CursorVisibility { get { return MouseInImage || CursorVisible ? Visibility.Visible : Visibility.Hidden; } }
        /// <summary>
        /// Converts the orientation-corrected mouse position to image pixels; for example, x 300 on
        /// a 1024-wide display of a 512-pixel image gives 150. Returns null past the right or
        /// bottom edge. Reading it also stores the iImage.Area results in CursorValue and
        /// CursorStdDev, which raise no notification of their own, so they are current only after
        /// this getter runs.
        /// </summary>
        public Point? CursorPosition
        {
            get
            {
                if (iImage == null || !MousePosition.HasValue)
                    return null;
                Point OrientedPos = OrientedMousePosition.Value;
                Point pos = new Point(OrientedPos.X * iImage.Width / image.ActualWidth, OrientedPos.Y * iImage.Height / image.ActualHeight);
                if (pos.X >= iImage.Width || pos.Y >= iImage.Height)
                    return null;
                iImage.Area(pos, CursorSize, out double dVal, out double dStdDev);
                CursorValue = dVal;
                CursorStdDev = dStdDev;
                return pos;
            }
        }
        Point? pMousePos = null;
        public Point? MousePosition
        {
            get { return pMousePos; }
            // Raising CursorPosition and BoxCursorPoints makes listeners re-read both getters,
            // which is also what refreshes CursorValue and CursorStdDev.
            set
            {
                pMousePos = value;
                RaisePropertyChanged("MousePosition");
                RaisePropertyChanged("CursorPosition");
                RaisePropertyChanged("BoxCursorPoints");
            }
        }
        /// <summary>
        /// Called only after CursorPosition has checked iImage for null. Phasor plots are passed
        /// through without orientation correction.
        /// </summary>
        private Point? OrientedMousePosition
        {
            get
            {
                if (iImage.ImageType == ImageType.PhasorPlot)
                    return MousePosition;
                Point? orientedPos = null;
                if (MousePosition == null)
                    return null;
                // The orientation is the rotation needed to bring the image in its displayed orientation back to its stored orientation
                switch (Orientation)
                {
                    case ImageOrientation.Up:
                        orientedPos = MousePosition;
                        break;
                    case ImageOrientation.Right:
                        orientedPos = new Point(MousePosition.Value.Y, image.ActualWidth - MousePosition.Value.X - 1);
                        break;
                    // Example on a 512 x 512 display: a mouse at (10, 20) maps to (501, 491).
                    case ImageOrientation.Down:
                        orientedPos = new Point(image.ActualWidth - MousePosition.Value.X - 1, image.ActualHeight - MousePosition.Value.Y - 1);
                        break;
                    case ImageOrientation.Left:
                        orientedPos = new Point(image.ActualHeight - MousePosition.Value.Y - 1, MousePosition.Value.X);
                        break;
                }
                return orientedPos;
            }
        }

        /// <summary>
        /// Turning this on disables the scroll bars through ScrollBarVisibility.
        /// </summary>
        public bool FitToWindow { get { return bFitToWindow; } set { bFitToWindow = value; RaisePropertyChanged("ScrollBarVisibility"); } }
        bool bFitToWindow = false;
        public ScrollBarVisibility ScrollBarVisibility { get { return FitToWindow ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto; } }

        /// <summary>
        /// Used both to render the bitmap in Redraw and to map mouse positions back. Changing it
        /// does not trigger a redraw by itself.
        /// </summary>
        public ImageOrientation Orientation { get; set; }
        #endregion

        #region Exposed ScrollViewer properties
        /// <summary>
        /// The setters scroll the inner ScrollViewer instead of storing a value.
        /// </summary>
        public double VerticalOffset { get { return imageScrollViewer.VerticalOffset; } set { imageScrollViewer.ScrollToVerticalOffset(value); } }
        public double HorizontalOffset { get { return imageScrollViewer.HorizontalOffset; } set { imageScrollViewer.ScrollToHorizontalOffset(value); } }
        #endregion

        #region Exposed Events
        /// <summary>
        /// Custom event for when ScrollViewer has changed
        /// </summary>
        public event ScrollChangedEventHandler ScrollChanged;
        /// <summary>
        /// Mouse enters the image.
        /// </summary>
        public event MouseEventHandler ImageMouseEnter;
        /// <summary>
        /// Mouse has moved across the image. e.GetPosition(Image) returns raw mouse position.
        /// </summary>
        public event MouseEventHandler ImageMouseMove;
        /// <summary>
        /// Mouse leaves the image.
        /// </summary>
        public event MouseEventHandler ImageMouseLeave;
        #endregion

        // INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #region Event Handlers
        public ImageDisplayControl(Brush histogramBrush)
        {
            InitializeComponent();
            this.histogramBrush = histogramBrush;
            // 40 ms throttle: after a redraw, further Redraw calls wait until the timer elapses
            // once, which allows at most about 25 redraws a second. A call that waited is then
            // replayed on the UI thread.
            updateTimer = new Timer(40);
            updateTimer.AutoReset = false;
            updateTimer.Elapsed += UpdateTimer_Elapsed;
        }
        /// <summary>
        /// System.Timers fires this on a thread-pool thread, so the state change and replay are
        /// posted to the UI thread. Any number of calls made during the pause collapse into one
        /// replayed Redraw, which in turn starts a new pause.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                bUpdatePaused = false;
                if (bUpdatePending)
                {
                    bUpdatePending = false;
                    Redraw();
                }
            }));
        }
        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            if (ImageMouseEnter != null)
                ImageMouseEnter(this, e);
        }
        /// <summary>
        /// Clamps the pointer so the whole cursor square stays inside the image; with HalfWidth 6
        /// on a 1024-wide display, x is kept between 6 and 1017. MousePosition is updated before
        /// ImageMouseMove is forwarded, so handlers see the new cursor state while e still gives
        /// the raw position.
        /// </summary>
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (iImage == null)
            {
                MouseInImage = false;
                CursorVisible = false;
                return;
            }
            Point pos = e.GetPosition(image);
            // Cursor half-width in screen coords
            double HalfWidth = CursorSize * image.ActualWidth / iImage.Width;
            if (pos.X < HalfWidth)
                pos.X = HalfWidth;
            else if (pos.X > image.ActualWidth - HalfWidth - 1)
                pos.X = image.ActualWidth - HalfWidth - 1;
            if (pos.Y < HalfWidth)
                pos.Y = HalfWidth;
            else if (pos.Y > image.ActualHeight - HalfWidth - 1)
                pos.Y = image.ActualHeight - HalfWidth - 1;
            MouseInImage = true;
            CursorVisible = true;
            MousePosition = pos;

            if (ImageMouseMove != null)
                ImageMouseMove(this, e);
        }

        /// <summary>
        /// Clearing MousePosition makes CursorPosition and BoxCursorPoints return null, which
        /// removes the cursor box.
        /// </summary>
        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseInImage = false;
            CursorVisible = false;
            MousePosition = null;
            if (ImageMouseLeave != null)
                ImageMouseLeave(this, e);
        }

        private void ImageScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (ScrollChanged != null)
                ScrollChanged(sender, e);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Requires an image. The scale limits change inside the image, so ScaleMin and ScaleMax
        /// are announced again after drawing.
        /// </summary>
        public void AutoScale()
        {
            iImage.AutoScale();
            Redraw();
            DrawHistogram();
            RaisePropertyChanged("ScaleMin");
            RaisePropertyChanged("ScaleMax");
        }

        public void Redraw()
        {
            // Clearing the source when there is no image bypasses the throttle.
            if (iImage == null)
            {
                image.Source = null;
            }
            else
            {
                // Within 40 ms of the last render the call is only recorded, and the timer
                // callback performs it later.
                if (bUpdatePaused)
                {
                    bUpdatePending = true;
                    return;
                }
                // Each actual render starts a new 40 ms pause.
                bUpdatePaused = true;
                updateTimer.Start();
                image.Source = iImage.ToBitmapSource(Orientation);
            }
        }

        /// <summary>
        /// Unlike Redraw, this is not throttled and runs on every call.
        /// </summary>
        public void DrawHistogram()
        {
            if (iImage != null && HistogramCanvas != null)
                iImage.DrawHistogram(HistogramCanvas, histogramBrush);
        }

        public void DrawScale()
        {
            if (iImage != null && ScaleImage != null)
                iImage.DrawScale(ScaleImage);
        }
        #endregion
    }
}
