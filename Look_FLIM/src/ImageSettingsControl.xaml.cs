/*
 * Shows a cursor readout and a value marker beside the colour scale of an ImageDisplayControl, and
 * hands its histogram canvas and scale image to that display. The constructor binds this control's
 * CursorPosition to the display's CursorPosition, so each cursor move runs CursorPosition_Changed.
 * That callback raises change notices for ScaleValueLinePoints, PositionMessage and ValueMessage,
 * and bindings then read those computed getters again. The remaining handlers turn Enter and focus
 * loss into binding updates, filter typed characters, and forward auto-scale and resize requests
 * to the display.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for ImageSettingsControl.xaml
    /// </summary>
    public partial class ImageSettingsControl : UserControl, INotifyPropertyChanged
    {
        public ImageDisplayControl ImageDisplay { get; set; }
        public Canvas HistogramCanvas { get { return histogramCanvas; } }
        public Image ScaleImage { get { return scaleImage; } }

        public PointCollection ScaleValueLinePoints
        {
            get
            {
                PointCollection points = null;
                // Returns null while the cursor is hidden, so no marker line is drawn. Otherwise
                // it builds a four-point line from the panel centre to the cursor value's place on
                // the scale.
                if (ImageDisplay != null && ImageDisplay.CursorVisible)
                {
                    double valuePos;
                    // Clamps the cursor value into the scale range, whichever of ScaleMin and
                    // ScaleMax is larger. For example, with min 0, max 10 and value 12, valuePos
                    // becomes 10. With min 10, max 0 and value -3, it becomes 0.
                    if (ImageDisplay.ScaleMax > ImageDisplay.ScaleMin)
                    {
                        if (ImageDisplay.CursorValue > ImageDisplay.ScaleMax)
                            valuePos = (double)ImageDisplay.ScaleMax;
                        else if (ImageDisplay.CursorValue < ImageDisplay.ScaleMin)
                            valuePos = (double)ImageDisplay.ScaleMin;
                        else
                            valuePos = ImageDisplay.CursorValue;
                    }
                    else
                    { 
                        if (ImageDisplay.CursorValue > ImageDisplay.ScaleMin)
                            valuePos = (double)ImageDisplay.ScaleMin;
                        else if (ImageDisplay.CursorValue < ImageDisplay.ScaleMax)
                            valuePos = (double)ImageDisplay.ScaleMax;
                        else
                            valuePos = ImageDisplay.CursorValue;
                    }

                    double x0 = scalePanel.ActualWidth / 2;
                    // Maps valuePos linearly across the scale image width. ScaleMin lands at the
                    // image's left margin and ScaleMax at its right edge, so with min 0, max 10
                    // and value 5 the point falls at the middle. A reversed scale mirrors this.
                    double x1 = scaleImage.Margin.Left + (valuePos - (double)ImageDisplay.ScaleMin) /
                        ((double)ImageDisplay.ScaleMax - (double)ImageDisplay.ScaleMin) * scaleImage.ActualWidth;
                    // y is the panel height left above the scale image and its vertical margins.
                    // The line starts there and rises 5, 15 and 20 units, bending from the centre
                    // x0 to x1.
                    double y = scalePanel.ActualHeight - scaleImage.ActualHeight - scaleImage.Margin.Top - scaleImage.Margin.Bottom;
                
                    points = new PointCollection();
                    points.Add(new Point(x0, y));
                    points.Add(new Point(x0, y - 5));
                    points.Add(new Point(x1, y - 15));
                    points.Add(new Point(x1, y - 20));
                }
                return points;
            }
        }

        public static readonly DependencyProperty CursorPositionProperty =
            DependencyProperty.Register("CursorPosition", typeof(Point?), typeof(ImageSettingsControl),
                new FrameworkPropertyMetadata(CursorPosition_Changed));
        public Point? CursorPosition
        {
            get { return (Point?)GetValue(CursorPositionProperty); }
            set { SetValue(CursorPositionProperty, value); }
        }
        private static void CursorPosition_Changed(DependencyObject source,
            DependencyPropertyChangedEventArgs e)
        {
            ImageSettingsControl isc = source as ImageSettingsControl;
            // Each of these three properties is computed from the cursor and has no setter, so
            // only these notices make bindings refresh them.
            isc.RaisePropertyChanged("ScaleValueLinePoints");
            isc.RaisePropertyChanged("PositionMessage");
            isc.RaisePropertyChanged("ValueMessage");
        }

        private double? fMod { get { return ImageDisplay.ModulationFrequency; } }

        public string PositionMessage
        {
            get
            {
                if (CursorPosition == null) return null;
                Point location = (Point)CursorPosition;
                // For a phasor plot, pixels become plot coordinates by a linear map. X=1 gives
                // -0.2 and X=1024 gives 1.2. Y is flipped through 1024 - Y so that values grow
                // upward.
                if (ImageDisplay.ImageType == ImageTools.ImageType.PhasorPlot)
                    {
                        double conversionConstant = 1.4 / 1023.0;
                        double y0 = -0.200 - conversionConstant;
                        double gp = conversionConstant * location.X + y0;
                        double gs = conversionConstant * (1024 - location.Y) + y0;
                        string message = "x=" + gp.ToString("G4") + " y=" + gs.ToString("G4");
                        return message;
                    }
                else
                    {
                        // For other images, the pixel coordinates are truncated to integers.
                        string message = "x=" + ((int)location.X).ToString() + " y=" + ((int)location.Y).ToString();
                        return message;
                    }
            }
        }

        public string ValueMessage
        {
            get
            {
                if (CursorPosition == null) return null;
                Point location = (Point)CursorPosition;
                string message = "\n" + ImageDisplay.CursorValue.ToString("G4");
                // A standard deviation is added only when the cursor covers an area, that is when
                // CursorSize is above zero.
                if (ImageDisplay.CursorSize > 0)
                {
                    message += "\nσ=" + ImageDisplay.CursorStdDev.ToString("G4");
                }
                // Uses the same pixel-to-plot map as PositionMessage. tauMod comes from the
                // point's squared distance from the origin and tauPhase from the ratio gs/gp. Both
                // are divided by 2π times the modulation frequency.
                if (ImageDisplay.ImageType == ImageTools.ImageType.PhasorPlot)
                {
                    double conversionConstant = 1.4 / 1023.0;
                    double y0 = -0.200 - conversionConstant;
                    double gp = conversionConstant * location.X + y0;
                    double gs = conversionConstant * (1024 - location.Y) + y0;
                    double tauMod = Math.Sqrt(1 / (gp * gp + gs * gs) - 1) / (2 * Math.PI * (fMod.Value));
                    double tauPhase = (gs / gp) / (2 * Math.PI * (fMod.Value));
                    message += "\nτm=" + tauMod.ToString("G4");
                    message += "\nτp=" + tauPhase.ToString("G4");
                }
                return message;
            }
        }

        // implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public ImageSettingsControl(ImageDisplayControl idc)
        {
            // ImageDisplay is set before InitializeComponent, so ScaleValueLinePoints and the
            // handlers can read it as soon as the XAML loads.
            ImageDisplay = idc;

            this.InitializeComponent();
            Binding binding = new Binding("CursorPosition");
            binding.Source = ImageDisplay;
            SetBinding(CursorPositionProperty, binding);

            // Gives the display the canvas and image created by InitializeComponent, so the
            // display can draw into them.
            ImageDisplay.HistogramCanvas = histogramCanvas;
            ImageDisplay.ScaleImage = scaleImage;
       }

        /// <summary>
        /// Only Enter key makes the TextBox lose keyboard focus -> UpdateSource
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Moving focus to the next element fires TextBox_LostKeyboardFocus, which pushes the
            // typed text to its source.
            if (e.Key == Key.Return)
            {
                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        // check text input for floating point numbers and exponents
        private static bool HasNonFloatCharacter(string text)
        {
            // Matches any character other than a digit, '.', 'e', 'E' or '-'. It checks characters
            // only, not their order, so "1-e." passes.
            Regex regex = new Regex("[^\\d.eE-]");
            return regex.IsMatch(text);
        }
        private void TextBox_PreviewTextInput_Float(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed text before it reaches the TextBox.
            e.Handled = HasNonFloatCharacter(e.Text);
        }

        private void AutoScaleButton_Click(object sender, RoutedEventArgs e)
        {
            if (ImageDisplay != null)
                ImageDisplay.AutoScale();
        }

        private void HistogramCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws the histogram so that it fits the canvas's new size.
            ImageDisplay.DrawHistogram();
        }

        /// <summary>
        /// Any way the TextBox loses keyboard focus makes it "UpdateSource".
        /// </summary>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            BindingExpression binding = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
            if (binding != null)
                binding.UpdateSource();
        }
    }
}
