/*
 * Wraps a single-channel OpenCV matrix together with display settings: scale limits, a display
 * type that negates values and/or shows radians as degrees, a colour scale, and an optional 0/1
 * byte noise mask that multiplies pixel values wherever they are read, drawn or saved. Scale
 * limits are stored in raw units, and the ScaleMin and ScaleMax properties convert them on each
 * get and set. AutoScale narrows the limits using histograms from CalcHistogram. ToBitmapSource,
 * DrawScale and DrawHistogram map values through the palettes built by InitPalettes, and
 * SaveToFile writes the masked values, converted to display units, as a TIFF. Every constructor
 * runs InitCommon, so the palettes exist before any drawing happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using OpenCvSharp;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Controls;

namespace ImageTools
{
    public class Image : INotifyPropertyChanged
    {
        #region Fields

        public OpenCvSharp.Mat            cvMat;
        /// <summary>
        /// Expected to hold 0 or 1 per pixel, as CreateNoiseMask produces. Copies made from another
        /// Image share this same Mat object.
        /// </summary>
        public OpenCvSharp.Mat            cvNoiseMask;
        public string                               Name;
        private ImageType                           eImageType;
        public DisplayType                          eDisplayType;
        public ColourScale                          eColourScale;
        public int                                  Tag;

        /// <summary>
        /// Kept in raw units (radians, not negated). The minimum may exceed the maximum, which
        /// marks an inverted scale.
        /// </summary>
        private double                              dScaleMin;
        private double                              dScaleMax;
        private bool                                bAutoScaled;
        private bool                                bIsSelected;

        public bool                                 SavedByDefault;

        #endregion

        #region Properties

        public ImageList ParentList { get; set; }

        public bool IsSelected
        {
            get { return bIsSelected; }
            set
            {
                bIsSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        public double ScaleMin
        {
            // Converts the stored raw limit to display units, e.g. π/2 is read as 90 under
            // NormalDegree.
            get { return ValueToDisplayType(dScaleMin); }
            set
            {
                // Any manual limit clears the auto-scaled state.
                dScaleMin = DisplayTypeToValue(value);
                bAutoScaled = false;
            }
        }

        public double ScaleMax
        {
            get { return ValueToDisplayType(dScaleMax); }
            set
            {
                dScaleMax = DisplayTypeToValue(value);
                bAutoScaled = false;
            }
        }

        public double Phi { get; set; }

        public double PhiRad
        {
            get { return Phi / 180.0 * Math.PI; }
            set { Phi = value / Math.PI * 180.0; }
        }

        /// <summary>
        /// Setting true recomputes the limits at once. Setting false only clears the flag and
        /// leaves the limits as they are.
        /// </summary>
        public bool IsAutoScaled
        {
            get
            {
                return bAutoScaled;
            }

            set
            {
                if (value) AutoScale();
                else       bAutoScaled = false;
            }
        }


        /// <summary>
        /// The setter must apply IsAutoScaled after the limits, because setting either limit clears
        /// the flag. In the other order, an auto-scale result would be overwritten by the copied
        /// limits.
        /// </summary>
        public ImageScaling Scaling
        {
            get { return new ImageScaling(this); }
            set
            {
                ScaleMin    = value.ScaleMin;
                ScaleMax    = value.ScaleMax;
                IsAutoScaled = value.IsAutoScaled;
                IsSelected  = value.IsSelected;
            }
        }

        public ImageType ImageType
        {
            get
            {
                return eImageType;
            }
            set
            {
                eImageType = value;
            }
        }

        public int Height { get { return cvMat.Rows; } }
        public int Width { get { return cvMat.Cols; } }

        /// <summary>
        /// x is the column and y the row. A masked pixel reads as 0. Matrix types other than 64-bit
        /// float, 32-bit float or 16-bit unsigned read as 0.
        /// </summary>
        public double this[int x, int y]
        {
            get
            {
                double dMatValue    = 0.0;
                double dMaskValue   = 1.0;

                if (cvNoiseMask != null)
                {
                    dMaskValue      = cvNoiseMask.At<byte>(y, x);
                }

                if (cvMat.Type() == MatType.CV_64FC1)       dMatValue = cvMat.At<double>(y, x);
                else if (cvMat.Type() == MatType.CV_32FC1)  dMatValue = cvMat.At<float>(y, x);
                else if (cvMat.Type() == MatType.CV_16UC1)  dMatValue = cvMat.At<ushort>(y, x);

                return dMatValue * dMaskValue;
            }
        }

        /// <summary>
        /// Coordinates are truncated toward zero, so (3.9, 2.1) reads pixel (3, 2).
        /// </summary>
        public double this[System.Windows.Point p]
        {
            get
            {
                return this[(int)p.X, (int)p.Y];
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion

        /// <summary>
        /// Inverse of DisplayTypeToValue. For example, raw -π under InvertedDegree becomes 180.
        /// </summary>
        private double ValueToDisplayType(double dValue)
        {
            switch (eDisplayType)
            {
                case DisplayType.Inverted:
                    dValue = -dValue;
                    break;

                case DisplayType.NormalDegree:
                    dValue = dValue / Math.PI * 180.0;
                    break;

                case DisplayType.InvertedDegree:
                    dValue = -dValue / Math.PI * 180.0;
                    break;

                case DisplayType.Normal:
                default:
                    break;
            }

            return dValue;
        }

        /// <summary>
        /// Turns a display-unit value back into raw units, e.g. 90 under NormalDegree becomes π/2.
        /// </summary>
        private double DisplayTypeToValue(double dValue)
        {
            switch (eDisplayType)
            {
                case DisplayType.Inverted:
                    dValue = -dValue;
                    break;

                case DisplayType.NormalDegree:
                    dValue = dValue / 180.0 * Math.PI;
                    break;

                case DisplayType.InvertedDegree:
                    dValue = -dValue / 180.0 * Math.PI;
                    break;

                case DisplayType.Normal:
                default:
                    break;
            }

            return dValue;
        }

        /// <summary>
        /// Averages a square window of side 2·dSize+1 centred on p, with bounds truncated, and
        /// skips NaN and infinite values. Masked pixels count as 0. The sample standard deviation
        /// comes from the running sums, e.g. for values 1, 2, 3: the sum is 6, the sum of squares
        /// is 14, the average is 2, and the deviation is sqrt((14 − 36/3)/2) = 1.
        /// </summary>
        public void Area(System.Windows.Point p, double dSize, out double dAverage, out double dStdDev)
        {
            double dLocalSum = 0;
            double dLocalSum2 = 0;
            int nValidPixels = 0;

            for (int x = (int)(p.X - dSize); x <= (int)(p.X + dSize); x++)
                for (int y = (int)(p.Y - dSize); y <= (int)(p.Y + dSize); y++)
                {
                    double dPixelValue = this[x, y];
                    if (!double.IsNaN(dPixelValue) && !double.IsInfinity(dPixelValue))
                    {
                        dLocalSum += dPixelValue;
                        dLocalSum2 += dPixelValue * dPixelValue;
                        nValidPixels++;
                    }
                }

            dAverage = dLocalSum / nValidPixels;
            dStdDev  = Math.Sqrt((dLocalSum2 - dLocalSum * dLocalSum / nValidPixels) / (nValidPixels-1));

            // The average is converted like any value. The deviation is a spread, so it is only
            // rescaled to degrees and never negated.
            switch (eDisplayType)
            {
                case DisplayType.Inverted:
                    dAverage = -dAverage;
                    break;

                case DisplayType.NormalDegree:
                    dAverage = dAverage / Math.PI * 180.0;
                    dStdDev = dStdDev / Math.PI * 180.0;
                    break;

                case DisplayType.InvertedDegree:
                    dAverage = -dAverage / Math.PI * 180.0;
                    dStdDev = dStdDev / Math.PI * 180.0;
                    break;

                case DisplayType.Normal:
                default:
                    break;
            }
        }

        #region Constructors

        /// <summary>
        /// Shared by every constructor. It leaves the scale limits and the auto-scale flag at their
        /// field defaults unless the caller sets them.
        /// </summary>
        void InitCommon()
        {
            Name        = "";

            eImageType  = ImageType.None;
            
            SavedByDefault = false;

            Tag         = 0;
            InitPalettes();
        }

        void InitNewImage()
        {
            InitCommon();

            cvNoiseMask = null;
            
            bAutoScaled = false;
            eDisplayType = DisplayType.Normal;
            eColourScale = ColourScale.Grayscale;
            Phi = 0;
        }

        /// <summary>
        /// Copies display settings and shares the mask, but not the scale limits. These start at 0
        /// until a limit is set or AutoScale runs.
        /// </summary>
        void InitFromImage(Image image)
        {
            InitCommon();
            
            cvNoiseMask = image.cvNoiseMask;
            eDisplayType = image.eDisplayType;
            eColourScale = image.eColourScale;
            Phi = image.Phi;
        }

        public Image()
        {
            cvMat = new OpenCvSharp.Mat();
            InitNewImage();
        }
        
        public Image(int cols, int rows, MatType type)
        {
            cvMat = new OpenCvSharp.Mat(rows, cols, type);
            InitNewImage();
        }

        public Image(Image image)
        {
            // Clone gives this image its own copy of the pixel data.
            cvMat = image.cvMat.Clone();
            InitFromImage(image);
        }

        /// <summary>
        /// Converts only when the type differs. ConvertTo without scale arguments keeps the numeric
        /// values.
        /// </summary>
        public Image(Image image, MatType type)
        {
            if (image.cvMat.Type() == type)
            {
                cvMat = image.cvMat.Clone();
            }
            else
            {
                cvMat = new OpenCvSharp.Mat();
                image.cvMat.ConvertTo(cvMat, type);
            }
            InitFromImage(image);
        }

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// Expects cols·rows packed 16-bit samples in the buffer. Samples narrower than 16 bits are
        /// divided down: for 12 bits the divisor is 1 &lt;&lt; 4 = 16. The limits become
        /// 0..maxSampleValue without auto-scaling, and the image is then rotated in place.
        /// </summary>
        public Image(string sName, IntPtr imageBuffer, int cols, int rows, uint sampleBitCount, uint maxSampleValue, double dPhi, ImageOrientation orientation = ImageOrientation.Up)
        {
            cvMat = new OpenCvSharp.Mat(rows, cols, MatType.CV_16UC1);
            InitNewImage();
            CopyMemory(cvMat.Data, imageBuffer, (uint)(cols*rows*2));
            // The divisor is 2 raised to (16 − sampleBitCount).
            if (sampleBitCount < 16) cvMat = cvMat / (double)(1 << (ushort)(16 - sampleBitCount));
            eImageType = ImageType.FLIM_raw;
            Name = sName;
            Phi = dPhi;
            dScaleMin = 0;
            dScaleMax = maxSampleValue;
            ParentList = null;
            Rotate(cvMat, orientation);
        }

        #endregion

        #region Image Display

        /// <summary>
        /// Each palette is built twice: as WPF colours for BitmapPalette and as System.Drawing
        /// colours, filled in step.
        /// </summary>
        List<System.Windows.Media.Color> clGrayscale;
        List<System.Windows.Media.Color> clJet;
        System.Drawing.Color[] cpGrayscale = new System.Drawing.Color[256];
        System.Drawing.Color[] cpJet = new System.Drawing.Color[256];

        private void InitPalettes()
        {
            clGrayscale = new List<System.Windows.Media.Color>();
            for (int i = 0; i < 256; i++)
            {
                cpGrayscale[i] = System.Drawing.Color.FromArgb(i, i, i);
                clGrayscale.Add(System.Windows.Media.Color.FromRgb((byte)i, (byte)i, (byte)i));
            }

            clJet = new List<System.Windows.Media.Color>();
            // Jet reserves index 0 (black) and index 1 (white). Masked pixels become 0 and the
            // phasor overlay is drawn with 1, so in Jet neither can be confused with data, which
            // occupies indices 2..255.
            cpJet[0] = System.Drawing.Color.Black; clJet.Add(System.Windows.Media.Color.FromRgb(0, 0, 0));
            cpJet[1] = System.Drawing.Color.White; clJet.Add(System.Windows.Media.Color.FromRgb(255, 255, 255));
            // 255/63 ≈ 4.05 per entry, so one channel crosses its full range over 63 entries.
            const float fGreenStep  = 255f / (157 - 94);
            const float fRedStep    = 255f / (220 - 157);
            const float fBlueStep   = 255f / (157 - 94);

            // Blue starts at 127 and rises for i 0..31, reaching 255 after clamping. Green rises
            // for 32..94. Red rises while blue falls for 95..157. Green falls for 158..220, and
            // red falls for the rest.
            float g = 0f, r = 0f, b = 127f;
            for (int i = 0; i < 254; i++)
            {
                if (i < 31.5)       b += fBlueStep;
                else if (i < 94.5)  g += fGreenStep;
                else if (i < 157.5) { r += fRedStep; b -= fBlueStep; }
                else if (i < 220.5) { g -= fGreenStep; }
                else                { r -= fRedStep; }

                // The accumulated floats can drift past 0..255, so each channel is clamped before
                // it is cast to a byte.
                if (r < 0)          r = 0;
                else if (r > 255)   r = 255;

                if (g < 0)          g = 0;
                else if (g > 255)   g = 255;

                if (b < 0)          b = 0;
                else if (b > 255)   b = 255;

                cpJet[i + 2] = System.Drawing.Color.FromArgb((int)r, (int)g, (int)b);
                clJet.Add(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
            }
        }

        /// <summary>
        /// Repeatedly histograms [dMin, dMax] and takes bins in order of falling count. It stops
        /// once 98% of the pixels are covered or the next bin holds under 0.1% of them, then
        /// narrows the range to the span of the taken bins. It zooms again only when exactly one
        /// bin was taken. It returns the number of bins taken; 0 means the range is unusable, and
        /// dMin/dMax are then left at their extremes.
        /// </summary>
        private int AutoScaleFromHistogram(ref double dMin, ref double dMax, int nHistogramSize)
        {
            int nFrom = 0;
            double dTotal = cvMat.Total() * 0.98;
            // Integer division, e.g. 1,000,000 pixels gives a threshold of 1000 and a coverage
            // target of 980,000.
            double fThresholdAbs = cvMat.Total() / 1000;

            do
            {
                OpenCvSharp.Mat mHist = CalcHistogram(nHistogramSize, dMin, dMax, false);
                if (mHist == null) break;

                double dStep = (dMax - dMin) / nHistogramSize;
                double dMinOld = dMin;

                // The histogram is a single column, so this lists bin indices from the fullest bin
                // to the emptiest.
                OpenCvSharp.Mat mIndex = mHist.SortIdx(SortFlags.Descending | SortFlags.EveryColumn);

                long nSum = 0;
                dMin = double.MaxValue;
                dMax = double.MinValue;

                double dValue;
                int nIndex;

                nFrom = 0;
                do
                {
                    nIndex = mIndex.Get<int>(nFrom);
                    long nHist = (long)mHist.Get<float>(nIndex);
                    if (nHist < fThresholdAbs) break;
                    nSum += nHist;

                    // Bin k spans dMinOld + k·step to dMinOld + (k+1)·step. For example, with
                    // range 0..100 and 100 bins, taking bins 40 and 41 gives a range of 40..42.
                    dValue = nIndex * dStep + dMinOld;
                    if (dValue < dMin) dMin = dValue;

                    dValue = (nIndex + 1) * dStep + dMinOld;
                    if (dValue > dMax) dMax = dValue;
                    
                    ++nFrom;
                }
                while (nSum < dTotal);
            }
            while (nFrom != 0 && nFrom < 2);

            return nFrom;
        }

        /// <summary>
        /// Finds the data minimum and maximum, refines them by histogram when they differ at float
        /// precision, and swaps them when the display is inverted or the current limits are
        /// reversed. It then converts to degrees if needed, rounds both outward at a step set by
        /// the magnitude of the maximum, and stores the result back in raw units.
        /// </summary>
        public void AutoScale()
        {
            bool bInverted  = (eDisplayType == DisplayType.Inverted || eDisplayType == DisplayType.InvertedDegree || ScaleMin > ScaleMax);
            bool bInDegree  = (eDisplayType == DisplayType.NormalDegree || eDisplayType == DisplayType.InvertedDegree);

            double dMin, dMax, dTemp;
            int nResolution = 2;
            int nHistogramSize = (int)Math.Pow(10, nResolution);
            cvMat.MinMaxIdx(out dMin, out dMax);
            dTemp = dMin;

            double dMinOld = dMin;
            double dMaxOld = dMax;
            // When the histogram yields no bins, the plain minimum and maximum are restored.
            if((float)dMin < (float)dMax) 
                if (AutoScaleFromHistogram(ref dMin, ref dMax, nHistogramSize) == 0)
                {
                    dMin = dMinOld;
                    dMax = dMaxOld;
                }


            if (bInverted)
            {
                dTemp = dMax;
                dMax = dMin;
                dMin = dTemp;
            }

            if (bInDegree)
            {
                dMin *= (180.0 / Math.PI);
                dMax *= (180.0 / Math.PI);
            }

            // For dMax = 3.47: log10 is 0.54, truncated to 0, so dRes = 100 and the maximum stays
            // 3.47. For dMax = 347.2: the exponent truncates to 2, dRes = 1, and ceil gives 348.
            // The maximum is rounded up and the minimum down at the same step.
            dTemp = Math.Log10(Math.Abs(dMax));

            double dRes = Math.Pow(10, nResolution - Math.Truncate(dTemp));

            long nTemp = (long)(Math.Ceiling(dMax * dRes));
            if (bInDegree) dScaleMax = nTemp / dRes * Math.PI / 180.0;
            else dScaleMax = nTemp / dRes;

            nTemp = (long)(Math.Floor(dMin * dRes));
            if (bInDegree) dScaleMin = nTemp / dRes * Math.PI / 180.0;
            else dScaleMin = nTemp / dRes;
            
            bAutoScaled = true;
        }

        /// <summary>
        /// Maps plot coordinates to pixels with y pointing up. For example, with range −0.2..1.2
        /// and 700 rows, x = 0.5 maps to 0.7·700/1.4 = 350.
        /// </summary>
        private OpenCvSharp.Point Real2Mat(OpenCvSharp.Mat img, double dXmin, double dXmax, double dYmin, double dYmax, double dX, double dY)
        {
            return new OpenCvSharp.Point(
                (dX - dXmin) * (img.Rows) / (dXmax - dXmin),
                (img.Cols) - (dY - dYmin) * (img.Cols) / (dYmax - dYmin));
        }

        /// <summary>
        /// Each value maps to (v − min)/(max − min)·(nColors − 1) + (256 − nColors), then saturates
        /// into a byte. For grayscale with limits 0..1000, v = 500 gives 127.5. For Jet the offset
        /// is 2, so the same v gives 128.5.
        /// </summary>
        public BitmapSource ToBitmapSource(ImageOrientation orientation)
        {
            OpenCvSharp.Mat cvDisplayMat;

            BitmapPalette    pal;
            int nColors = 254;

            if (eColourScale == ColourScale.Jet)
            {
                pal = new BitmapPalette(clJet);
            }
            else
            {
                pal = new BitmapPalette(clGrayscale);
                nColors = 256;
            }

            cvDisplayMat = (OpenCvSharp.Mat)((cvMat - (OpenCvSharp.Scalar)dScaleMin) / (dScaleMax - dScaleMin) * (nColors - 1) + (OpenCvSharp.Scalar)(256 - nColors));
            cvDisplayMat.ConvertTo(cvDisplayMat, OpenCvSharp.MatType.CV_8UC1);

            // Multiplying by the 0/1 mask sends masked pixels to palette index 0.
            if (cvNoiseMask != null) cvDisplayMat = cvDisplayMat.Mul(cvNoiseMask);

            // Phasor plots get axes over −0.2..1.2 in both directions, a half circle of radius 0.5
            // centred at (0.5, 0), and ticks every 0.1 with labels, all drawn with value 1. They
            // are not rotated.
            if (eImageType == ImageType.PhasorPlot)
            {
                double dMin, dMax;
                dMin = -0.2;
                dMax = 1.2;

                // A unit of the plot is Rows/1.4 pixels, so half a unit gives the circle's radius.
                double dRadx = cvDisplayMat.Rows / (dMax - dMin) / 2.0;
                double dRady = cvDisplayMat.Cols / (dMax - dMin) / 2.0;
                
                cvDisplayMat.Ellipse(Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 0.5, 0.0), new OpenCvSharp.Size(dRadx, dRady), -90, -90, 90, Scalar.All(1));

                OpenCvSharp.Point p1 = Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 1.1, 0.0);
                cvDisplayMat.Line(Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 0.0, 0.0), p1, Scalar.All(1));
                cvDisplayMat.Line(p1.X - 10, p1.Y - 5, p1.X, p1.Y, Scalar.All(1));
                cvDisplayMat.Line(p1.X - 10, p1.Y + 5, p1.X, p1.Y, Scalar.All(1));
                int baseline =0;
                for (double v = 0.1; v < 1.0; v += 0.1)
                {
                    OpenCvSharp.Point p = Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, v, 0.0);
                    cvDisplayMat.Line(p.X, p.Y - 5, p.X, p.Y + 5, Scalar.All(1));
                    
                    OpenCvSharp.Size sz = OpenCvSharp.Cv2.GetTextSize(v.ToString(), OpenCvSharp.HersheyFonts.HersheySimplex, .8, 1, out baseline);
                    cvDisplayMat.PutText(v.ToString(), new OpenCvSharp.Point(p.X - sz.Width/2, p.Y + 10 + sz.Height), OpenCvSharp.HersheyFonts.HersheySimplex, .8, Scalar.All(1));
                }

                OpenCvSharp.Point p2 = Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 0.0, 0.6);
                cvDisplayMat.Line(Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 0.0, 0.0), p2, Scalar.All(1));
                cvDisplayMat.Line(p2.X - 5, p2.Y + 10, p2.X, p2.Y, Scalar.All(1));
                cvDisplayMat.Line(p2.X + 5, p2.Y + 10, p2.X, p2.Y, Scalar.All(1));
            
                for (double v = 0.1; v < 0.6; v += 0.1)
                {
                    OpenCvSharp.Point p = Real2Mat(cvDisplayMat, dMin, dMax, dMin, dMax, 0.0, v);
                    cvDisplayMat.Line(p.X - 5, p.Y, p.X + 5, p.Y, Scalar.All(1));
                    OpenCvSharp.Size sz = OpenCvSharp.Cv2.GetTextSize(v.ToString(), OpenCvSharp.HersheyFonts.HersheySimplex, .8, 1, out baseline);
                    cvDisplayMat.PutText(v.ToString(), new OpenCvSharp.Point(p.X - sz.Width - 10, p.Y + sz.Height/2), OpenCvSharp.HersheyFonts.HersheySimplex, .8, Scalar.All(1));
                }
            }
            else
            {
                Rotate(cvDisplayMat, orientation);
            }

            // Uses the matrix row step as the stride, so any row padding is respected.
            int stride = (int)cvDisplayMat.Step();
            int size = cvDisplayMat.Rows * stride;
            return BitmapSource.Create(
                cvDisplayMat.Cols, cvDisplayMat.Rows, 
                96, 96, PixelFormats.Indexed8, 
                pal, (IntPtr)cvDisplayMat.Data, size, stride);
        }

        /// <summary>
        /// Builds a one-row bitmap with one pixel for each palette entry in use (indices 2..255 for
        /// Jet, all 256 for grayscale), stretched to fill the control as a colour legend.
        /// </summary>
        public void DrawScale(System.Windows.Controls.Image image)
        {
            BitmapPalette    pal;
            int nColors = 254;

            if (eColourScale == ColourScale.Jet)
            {
                pal = new BitmapPalette(clJet);
            }
            else
            {
                pal = new BitmapPalette(clGrayscale);
                nColors = 256;
            }
            int indent = 256 - nColors;

            var colorBitmap = new WriteableBitmap(pal.Colors.Count-indent, 1, 96, 96, PixelFormats.Indexed8, pal);
            byte[] data = new byte[pal.Colors.Count-indent];

            for (uint i=0; i<pal.Colors.Count-indent; i++) data[i] = (byte)(i+indent);

            colorBitmap.WritePixels(new Int32Rect(0, 0, pal.Colors.Count-indent, 1), data, 4*pal.Colors.Count, 0);
            image.Source = colorBitmap;
            image.Stretch = Stretch.Fill;
        }

        #endregion

        #region Histogram

        /// <summary>
        /// Counts values into nSize uniform bins over [dMin, dMax] at float precision. It returns
        /// null if the stored limits are NaN, the range is empty, or nSize &lt; 1. For a reversed
        /// range, the histogram runs ascending and is then flipped, so bin 0 always starts at dMin.
        /// </summary>
        private OpenCvSharp.Mat CalcHistogram(int nSize, double dMin, double dMax, bool bUseMask)
        {
            float fMin = (float)dMin;
            float fMax = (float)dMax;

            if (Double.IsNaN(dScaleMin) || Double.IsNaN(dScaleMax) || fMin.Equals(fMax) || nSize<1) return null;

            OpenCvSharp.Mat cvConvertedImage = new OpenCvSharp.Mat();
            OpenCvSharp.Mat cvDisplayMat = new OpenCvSharp.Mat();
            OpenCvSharp.Mat cvHist = new OpenCvSharp.Mat();

            bool  bInverted = (dMin > dMax);

            float[][] fRange;
            
            if (bInverted) fRange = new float[][] { new float[] { fMax, fMin } };
            else fRange = new float[][] { new float[] { fMin, fMax } };
            
            // Works on a copy, so the float conversion leaves cvMat untouched.
            cvMat.CopyTo(cvConvertedImage);

            InputArray cpInputMask = null;
            if (bUseMask && cvNoiseMask != null)
                cpInputMask = cvNoiseMask;

            cvConvertedImage.ConvertTo(cvConvertedImage, MatType.CV_32FC1);
            OpenCvSharp.Cv2.CalcHist(new[] { cvConvertedImage }, new[] { 0 }, cpInputMask, cvHist, 1,
                new[] { nSize }, fRange, true, false);

            // Flipping the single column reverses the order of the bins.
            if (bInverted) cvHist = cvHist.Flip(FlipMode.X);

            return cvHist;
        }

        /// <summary>
        /// Draws one bar per canvas pixel column over the current scale limits, counting masked
        /// pixels out. Bars are scaled so the tallest one fills the canvas height; for example, a
        /// peak of 500 on a 200-high canvas gives a factor of 0.4.
        /// </summary>
        public void DrawHistogram(Canvas canvas, System.Windows.Media.Brush brush)
        {
            if (canvas == null) return;
            OpenCvSharp.Mat cvHist = CalcHistogram((int)canvas.ActualWidth, dScaleMin, dScaleMax, true);
            if (cvHist == null)
            {
                canvas.Children.Clear();
                return;
            }

            double dMin, dMax;
            cvHist.MinMaxLoc(out dMin, out dMax);
            cvHist *= ((dMax != 0) ? canvas.ActualHeight / dMax : 0);

            canvas.Children.Clear();

            for (int i = 0; i < (int)canvas.ActualWidth; i++)
            {
                System.Windows.Shapes.Rectangle line = new System.Windows.Shapes.Rectangle();
                line.Stroke = brush;
                line.Fill = brush;
                line.Width = 1;

                line.Height = cvHist.Get<float>(i);
                Canvas.SetLeft(line, i);
                Canvas.SetTop(line, canvas.ActualHeight - line.Height);
                canvas.Children.Add(line);
            }
        }

        #endregion

        #region Save to File

        /// <summary>
        /// Saves 64-bit images as 32-bit float and keeps 32-bit float and 16-bit unsigned as they
        /// are. It applies the mask and the display conversion, then writes one LZW strip. Only
        /// true is ever returned; errors leave as exceptions after the file is closed.
        /// </summary>
        public bool SaveToFile(string sFileName)
        {
            ushort nBytesPerSample = 0; // Bytes per sample
            byte[] pRawData;

            OpenCvSharp.Mat cvConvertedImage = new OpenCvSharp.Mat();
            // Determine the result image type based on format
            switch ((int)cvMat.Type())
            {
                case OpenCvSharp.MatType.CV_64F:
                    cvMat.ConvertTo(cvConvertedImage, OpenCvSharp.MatType.CV_32FC1);
                    nBytesPerSample = sizeof(float);
                    break;
                case OpenCvSharp.MatType.CV_32F:
                    // Shares cvMat without copying. Every later step assigns a new result, so
                    // cvMat itself is never changed.
                    cvConvertedImage = cvMat;
                    nBytesPerSample = sizeof(float);
                    break;
                case OpenCvSharp.MatType.CV_16U:
                    cvConvertedImage = cvMat;
                    nBytesPerSample = sizeof(ushort);
                    break;
            }

            if (cvNoiseMask != null)
            {
                OpenCvSharp.Mat cvNoise = new OpenCvSharp.Mat();
                // The mask is converted to the image type so the element-wise multiply has
                // matching types.
                cvNoiseMask.ConvertTo(cvNoise, cvConvertedImage.Type());
                cvConvertedImage = cvConvertedImage.Mul(cvNoise);
            }

            // Convert the values to the display units
            switch(eDisplayType)
            {
                case DisplayType.Inverted:
                    cvConvertedImage = -cvConvertedImage;
                    break;

                case DisplayType.NormalDegree:
                    cvConvertedImage = cvConvertedImage * (180.0 / Math.PI);
                    break;

                case DisplayType.InvertedDegree:
                    cvConvertedImage = cvConvertedImage * -(180.0 / Math.PI);
                    break;

                case DisplayType.Normal:
                default:
                    break;

            }

            BitMiracle.LibTiff.Classic.Tiff Tiff = BitMiracle.LibTiff.Classic.Tiff.Open(sFileName, "w");
            try
            {
                // Write and set metatags to the tiff.
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEDESCRIPTION, Name);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH,        cvConvertedImage.Cols);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH,       cvConvertedImage.Rows);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE,     nBytesPerSample * 8);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION,       BitMiracle.LibTiff.Classic.Compression.LZW);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC,       BitMiracle.LibTiff.Classic.Photometric.MINISBLACK);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.FILLORDER,         BitMiracle.LibTiff.Classic.FillOrder.MSB2LSB);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION,       BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL,   1);
                // The whole image is written as a single strip.
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP,      cvMat.Rows);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.MINSAMPLEVALUE,    0);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG,      BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
                Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.SOFTWARE,          "Look@FLIM v1.0");
                if (cvConvertedImage.Type() == OpenCvSharp.MatType.CV_32FC1)
                {
                    Tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLEFORMAT, BitMiracle.LibTiff.Classic.SampleFormat.IEEEFP);
                }
                // Reads the rows as one packed block, so scanline i starts at byte
                // i·Cols·bytesPerSample.
                pRawData = new byte[cvConvertedImage.Rows * cvConvertedImage.Cols * nBytesPerSample];
                Marshal.Copy(cvConvertedImage.Data, pRawData, 0, pRawData.Length);

                for (int i = 0; i < cvConvertedImage.Rows; i++)
                {
                    Tiff.WriteScanline(pRawData, i * cvConvertedImage.Cols * nBytesPerSample, i, 0);
                }
                Tiff.WriteDirectory();
            }
            finally
            {
                if (Tiff != null)
                    Tiff.Dispose();
            }
            return true;
        }

        #endregion

        #region NoiseMask

        /// <summary>
        /// InRange gives 255 inside [lower, upper] and 0 outside; dividing by 255 yields the 0/1
        /// mask. The result is returned, not stored in cvNoiseMask.
        /// </summary>
        public OpenCvSharp.Mat CreateNoiseMask(double dNoiseLevelLower, double dNoiseLevelUpper)
        {
            return cvMat.InRange(dNoiseLevelLower, dNoiseLevelUpper) / 255;
        }

        /// <summary>
        /// Rotates in place. Right is a transpose then a horizontal flip (90° clockwise), Left is a
        /// transpose then a vertical flip (90° counterclockwise), and Down flips both axes (180°).
        /// </summary>
        private void Rotate(OpenCvSharp.Mat mat, ImageOrientation orientation)
        {
            switch (orientation)
            {
                case ImageOrientation.Up:
                    break;

                case ImageOrientation.Right:
                    OpenCvSharp.Cv2.Flip(mat.T(), mat, FlipMode.Y);
                    break;

                case ImageOrientation.Down:
                    OpenCvSharp.Cv2.Flip(mat, mat, FlipMode.XY);
                    break;

                case ImageOrientation.Left:
                    OpenCvSharp.Cv2.Flip(mat.T(), mat, FlipMode.X);
                    break;
            }
        }

        #endregion
    }
}
