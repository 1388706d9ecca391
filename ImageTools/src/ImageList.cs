/*
 * Holds one FLIM measurement as an ordered collection of Image objects. Raw 16-bit TIFF pages are
 * loaded either from a native multi-page file, which carries a private FLIM tag, or from
 * CamWare-type files, where phase is derived from page order. Each page is scaled to 14 bits, the
 * pages are averaged per phase angle, and the averages are reduced to Intensity, Modulation and
 * Phase images. A second constructor combines a measurement list with a reference list and a known
 * reference lifetime to give corrected modulation and phase, two lifetime images and a phasor
 * plot. Later steps find their inputs by ImageType and by the names "Intensity", "Modulation" and
 * "Phase", so those names link the methods together. The NoiseMask setter and CreateNoiseMask push
 * a 0/1 mask into the calculated images and rebuild the phasor histogram through the shared
 * cvNoiseMask field, and SaveToFile writes the raw pages back in the layout LoadFromNativeFile
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;
using OpenCvSharp;
using BitMiracle.LibTiff.Classic;
using System.Runtime.InteropServices;

namespace ImageTools
{
    /// <summary>
    /// Items are appended in processing order: raw pages first, then averaged images, then
    /// calculated ones. Each later step scans Items, so it only sees what the earlier steps have
    /// already added.
    /// </summary>
    public class ImageList : Collection<Image>
    {
        public bool IsPreviewImage { get; set; }
        /// <summary>
        /// True after loading a native file, and also after SaveToFile, which switches fType to
        /// Native.
        /// </summary>
        public bool IsNativeFile
        {
            get { return (fType == FlimFileType.Native); }
        }
        public string FileName
        {
            get { return sFileName; }
        }
        public string ResultFileAppendix
        {
            // An empty appendix yields an empty string; any other value gets an underscore in
            // front, so "ref" becomes "_ref".
            get { return (sResultFileAppendix == "") ? "" : "_" + sResultFileAppendix; }
        }
        /// <summary>
        /// Null for native files and for lists built in memory; only the two CamWare-type kinds
        /// give true or false.
        /// </summary>
        public bool? ContainsCorrection
        {
            get
            {
                bool? bCorrection = null;

                if (fType == FlimFileType.CamWareWithCorrection)
                {
                    bCorrection = true;
                }
                else if (fType == FlimFileType.CamWareWithoutCorrection)
                {
                    bCorrection = false;
                }

                return bCorrection;
            }
        }
        public Mat NoiseMask
        {
            get 
            {
                return cvNoiseMask; 
            }
            // Stores the mask in the field first, because CalculatePhasorPlot reads cvNoiseMask,
            // not the value passed here. Every Calculated image then receives the mask and every
            // other image gets null. When Modulation, Phase and a phasor plot all exist, the plot
            // is rebuilt so its histogram counts only pixels where the mask is nonzero; a null
            // mask rebuilds it from every pixel.
            set 
            {
                Image imgModImage = null;
                Image imgPhaseImage = null;
                Image imgPhasorPlot = null;
                cvNoiseMask = value;
                foreach (Image item in this.Items)
                {
                    if (item.ImageType == ImageType.Calculated)
                    {
                        item.cvNoiseMask = cvNoiseMask;
                        if (item.Name == "Modulation")
                        {
                            imgModImage = item;
                        }
                        else if (item.Name == "Phase")
                        {
                            imgPhaseImage = item;
                        }
                    }
                    else
                    {
                        item.cvNoiseMask = null;
                        if (item.ImageType == ImageType.PhasorPlot)
                        {
                            imgPhasorPlot = item;
                        }
                    }
                }

                if ((imgModImage != null) && (imgPhaseImage != null) && (imgPhasorPlot != null))
                {
                    double dDummy;

                    imgPhasorPlot.cvMat = 
                        CalculatePhasorPlot(imgModImage.cvMat, imgPhaseImage.cvMat, 1024, -0.2, 1.2, out dDummy, out dDummy);
                    // InRange(0, 0)/255 is 1 at empty histogram bins. Applying the same step to
                    // that result gives 1 at every bin with a count, so the plot's own mask marks
                    // its occupied bins.
                    Mat cvMask = imgPhasorPlot.cvMat.InRange(0, 0) / 255;
                    imgPhasorPlot.cvNoiseMask = cvMask.InRange(0, 0) / 255;
                }
            }
        }
        public FlimImageInfo FlimImageInfo { get; set; }

        public ImageScalingList ScalingInfo
        {
            get
            {
                // Each read builds a fresh list holding one ImageScaling per image, in collection
                // order.
                ImageScalingList currentScalingInfo = new ImageScalingList();
                foreach (Image item in this)
                {
                    currentScalingInfo.Add(new ImageScaling(item));
                }
                return currentScalingInfo;
            }
            set
            {
                // A null value is ignored. Each image takes the first entry whose ImageType and
                // Name both match, and images without a match keep their current scaling.
                if (value == null)
                {
                    return;
                }
                foreach (Image item in this)
                {
                    foreach (ImageScaling scaling in value)
                    {
                        if ((item.ImageType == scaling.ImageType) & (item.Name == scaling.Name))
                        {
                            item.Scaling = scaling;
                            break;
                        }
                    }
                }
            }
        }

        public double? ModulationFrequency
        {
            get { return dFmod; }
            set { dFmod = value; }
        }

        public double? TauRef
        {
            get { return dTauRef; }
            // Also writes the value into FlimImageInfo, so FlimImageInfo must already be set and
            // the value must not be null, since the cast to double throws on null.
            set { dTauRef = value; FlimImageInfo.TauRef = (double)dTauRef; }
        }

        public DateTime? FileTime { get; set; }
        public ImageListType ImageListType { get; set; }
        
        // PRIVATE properties:
        private double? dFmod = null;
        private double? dTauRef = null;

        /// <summary>
        /// Used when writing the DATETIME tag and as the first pattern tried when reading it back,
        /// so files written here parse on the first attempt.
        /// </summary>
        private const string TIFFTAG_DATETIMEFORMAT = "yyyy:MM:dd HH:mm:ss";
        /// <summary>
        /// Private tag holding the FlimImageInfo parameter array. It can only be read or written
        /// while FlimTagExtender is installed as the tag extender.
        /// </summary>
        private const TiffTag TIFFTAG_FLIM = (TiffTag)45054;
        /// <summary>
        /// Holds whichever extender was active before FlimTagExtender was installed, so it can be
        /// chained and later restored. It is static and therefore shared by every instance.
        /// </summary>
        private static Tiff.TiffExtendProc m_FlimTagExtender;
        private string sFileName;
        private string sResultFileAppendix;
        private FlimFileType fType;
        private Mat cvNoiseMask;

        /// <summary>
        /// Registers the FLIM tag on each Tiff opened while this extender is installed, then calls
        /// the previously installed extender so its registrations still apply.
        /// </summary>
        private static void FlimTagExtender(Tiff tif)
        {
            TiffFieldInfo[] flimFieldInfo = new TiffFieldInfo[]
	        {
		        new TiffFieldInfo(TIFFTAG_FLIM, 13, 13, TiffType.LONG, 65, false, false, "FLIMTag"),
	        };
            tif.MergeFieldInfo(flimFieldInfo, flimFieldInfo.Length);

            if (m_FlimTagExtender != null)
            {
                m_FlimTagExtender(tif);
            }
        }

        /// <summary>
        /// Loads the file according to fType, then derives the averaged and calculated images. An
        /// unhandled fType returns at once, leaving the list empty and the file name, type and
        /// appendix unset. FileTime comes from the file's UTC creation time, not from the TIFF
        /// timestamp.
        /// </summary>
        public ImageList(string sFileName, string sResultFileAppendix, FlimFileType fType, bool bAutoScale = true)
        {
            switch (fType)
            {
                case FlimFileType.Native:
                    LoadFromNativeFile(sFileName);
                    break;
                case FlimFileType.CamWareWithoutCorrection:
                case FlimFileType.CamWareWithCorrection:
                    LoadFromCamWareFile(sFileName, fType == FlimFileType.CamWareWithCorrection);
                    break;
                default:
                    return;
            }

            this.fType = fType;
            this.sFileName = sFileName;
            this.sResultFileAppendix = sResultFileAppendix;
            this.FileTime = new FileInfo(sFileName).CreationTimeUtc;

            // Order matters: AddCalculatedImages reads the FLIM_averaged images that
            // AddAveragedImages appends.
            AddAveragedImages();
            AddCalculatedImages(bAutoScale);
        }

        /// <summary>
        /// Both lists must contain Calculated images named "Modulation" and "Phase"; otherwise the
        /// image variables stay null and the later steps throw. The new Modulation and Phase images
        /// are built from measurementList's images, and the matching reference images are then
        /// divided and subtracted out pixel by pixel.
        /// </summary>
        public ImageList(ImageList referenceList, ImageList measurementList, string sResultFileAppendix, double dFmod, double dTauRef, bool bAutoScale)
        {
            // dNormal and dAmplitudeFactor are the phase atan(ωτ) and modulation 1/sqrt(1+(ωτ)²)
            // of a reference with lifetime dTauRef. Example: 20 MHz and 4 ns give ωτ ≈ 0.503,
            // dNormal ≈ 0.466 rad and dAmplitudeFactor ≈ 0.893.
            double dOmega = 2.0 * Math.PI * dFmod;
            double dOmegaTauRef = dOmega * dTauRef;
            double dNormal = Math.Atan(dOmegaTauRef);
            double dAmplitudeFactor = Math.Sqrt(1 / (1 + dOmegaTauRef * dOmegaTauRef));

            Image imgModImage = null;
            Image imgPhaseImage = null;

            this.dFmod = dFmod;
            this.dTauRef = dTauRef;
            this.FileTime = null;

            // Scans the measurement list and stops as soon as both Modulation and Phase have been
            // built, each with fixed display settings.
            foreach (Image refItem in measurementList)
            {
                if (refItem.ImageType == ImageType.Calculated)
                {
                    if (refItem.Name == "Modulation")
                    {
                        imgModImage = new Image(refItem);
                        imgModImage.Name = "Modulation";
                        imgModImage.ImageType = ImageType.Calculated;
                        imgModImage.eDisplayType = DisplayType.Normal;
                        imgModImage.eColourScale = ColourScale.Jet;
                        imgModImage.ScaleMin = 0.0;
                        imgModImage.ScaleMax = 2.0;
                        imgModImage.SavedByDefault = true;
                        imgModImage.ParentList = this;
                    }
                    else if (refItem.Name == "Phase")
                    {
                        imgPhaseImage = new Image(refItem);
                        imgPhaseImage.Name = "Phase";
                        imgPhaseImage.ImageType = ImageType.Calculated;
                        imgPhaseImage.eDisplayType = DisplayType.InvertedDegree;
                        imgPhaseImage.eColourScale = ColourScale.Jet;
                        imgPhaseImage.ScaleMin = 0.0;
                        imgPhaseImage.ScaleMax = 90.0;
                        imgPhaseImage.SavedByDefault = true;
                        imgPhaseImage.ParentList = this;
                    }
                    if ((imgModImage != null) && (imgPhaseImage != null))
                    {
                        break;
                    }
                }
            }

            // The reference images are applied per pixel, so they must have the same size as the
            // measurement images.
            foreach (Image refItem in referenceList)
            {
                if (refItem.ImageType == ImageType.Calculated)
                {
                    if (refItem.Name == "Modulation")
                    {
                        // Per pixel this is measured modulation divided by reference modulation,
                        // times dAmplitudeFactor; for example 0.4 / 0.5 × 0.893 ≈ 0.714.
                        imgModImage.cvMat = imgModImage.cvMat.Mul(1.0 / refItem.cvMat, dAmplitudeFactor);
                    }
                    else if (refItem.Name == "Phase")
                    {
                        // Per pixel this is the measured phase minus the sum of the reference
                        // phase and dNormal.
                        imgPhaseImage.cvMat = imgPhaseImage.cvMat - (refItem.cvMat + (Scalar)dNormal);
                        Parallel.For(0, imgPhaseImage.cvMat.Height, y =>
                        {
                            for (int x = 0; x < imgPhaseImage.cvMat.Width; x++)
                            {
                                // C#'s % keeps the sign of the dividend, so the remainder lies in
                                // (−2π, 2π), and the branches below fold it into [−π, π]. Example:
                                // −4.0 is unchanged by %, is below −π and becomes about 2.283,
                                // while −7.0 becomes about −0.717 and is kept.
                                double dValue = imgPhaseImage.cvMat.At<double>(y, x) % (2 * Math.PI);
                                if (dValue < -Math.PI)
                                {
                                    dValue += 2 * Math.PI;
                                }
                                else if (dValue > Math.PI)
                                {
                                    dValue -= 2 * Math.PI;
                                }
                                imgPhaseImage.cvMat.Set(y, x, dValue);
                            }
                        });
                    }
                }
            }

            // Only modulation is auto-scaled here; phase keeps its fixed 0–90 range.
            if (bAutoScale)
            {
                imgModImage.AutoScale();
            }
            this.Add(imgModImage);
            this.Add(imgPhaseImage);

            //
            //calculate modulation "lifetime"
            //
            Mat cvLifetime = 1.0 / imgModImage.cvMat;
            // Together these steps compute sqrt(1/m² − 1)/ω. Example: m = 0.5 at 20 MHz gives
            // sqrt(3)/1.257e8 ≈ 13.8 ns.
            cvLifetime = cvLifetime.Mul(cvLifetime, 1.0);
            cvLifetime = cvLifetime - (Scalar)1.0;
            cvLifetime = cvLifetime.Sqrt();
            cvLifetime = cvLifetime / dOmega;

            Image imgLifetime = new Image();
            imgLifetime.ImageType = ImageType.Calculated;
            imgLifetime.eDisplayType = DisplayType.Normal;
            imgLifetime.eColourScale = ColourScale.Jet;
            imgLifetime.cvMat = cvLifetime;
            imgLifetime.Name = "Modulation Lifetime";
            imgLifetime.ScaleMin = 0.0;
            imgLifetime.ScaleMax = 100.0e-9;
            if (bAutoScale)
            {
                imgLifetime.AutoScale();
            }
            imgLifetime.SavedByDefault = true;
            imgLifetime.ParentList = this;
            this.Add(imgLifetime);

            //
            // calculate phase "lifetime"
            //
            Size cvSize = imgPhaseImage.cvMat.Size();
            // Phase lifetime is −tan(φ)/ω per pixel, so the negative sign turns negative phases
            // into positive lifetimes. Example: φ = −π/4 at 20 MHz gives 1/ω ≈ 7.96 ns.
            cvLifetime = new Mat(cvSize, MatType.CV_64FC1);
            Parallel.For(0, cvSize.Height, y =>
            {
                for (int x = 0; x < cvSize.Width; x++)
                {
                    cvLifetime.Set(y, x, - Math.Tan(imgPhaseImage.cvMat.At<double>(y, x)) / dOmega);
                }
            });

            imgLifetime = new Image();
            imgLifetime.ImageType = ImageType.Calculated;
            imgLifetime.eDisplayType = DisplayType.Normal;
            imgLifetime.eColourScale = ColourScale.Jet;
            imgLifetime.cvMat = cvLifetime;
            imgLifetime.Name = "Phase Lifetime";
            imgLifetime.ScaleMin = 0.0;
            imgLifetime.ScaleMax = 100.0e-9;
            if (bAutoScale)
            {
                imgLifetime.AutoScale();
            }
            imgLifetime.SavedByDefault = true;
            imgLifetime.ParentList = this;
            this.Add(imgLifetime);

            //
            // Calculate Phasor plot
            //
            Image imgPhasorPlot = new Image();
            // cvNoiseMask is still null in a newly built list, so this plot histograms every pixel
            // until NoiseMask is assigned.
            imgPhasorPlot.ImageType = ImageType.PhasorPlot;
            imgPhasorPlot.eDisplayType = DisplayType.Normal;
            imgPhasorPlot.eColourScale = ColourScale.Jet;
            imgPhasorPlot.cvMat = CalculatePhasorPlot(imgModImage, imgPhaseImage);
            imgPhasorPlot.Name = "Phasor Plot";
            imgPhasorPlot.ScaleMin = 0.0;
            imgPhasorPlot.ScaleMax = 1.0;
            imgPhasorPlot.ParentList = this;
            this.Add(imgPhasorPlot);

            // With Unknown as its type, the list reports IsNativeFile as false and
            // ContainsCorrection as null, and FileName stays unset until SaveToFile.
            this.fType = FlimFileType.Unknown;
            this.sResultFileAppendix = sResultFileAppendix;
        }

        /// <summary>
        /// Adopts images created elsewhere, re-parenting each one, and takes the modulation
        /// frequency and TauRef from imageInfo, which must not be null. With bIntensityOnly, only
        /// the Intensity image is added instead of Intensity, Modulation and Phase.
        /// </summary>
        public ImageList(string sFileName, string sResultFileAppendix, List<Image> imageList, FlimImageInfo imageInfo, bool bIntensityOnly)
        {
            this.fType = FlimFileType.Unknown;
            this.sFileName = sFileName;
            this.sResultFileAppendix = sResultFileAppendix;
            foreach (Image image in imageList)
            {
                image.ParentList = this;
                this.Add(image);
            }
            this.FlimImageInfo = imageInfo;
            this.ModulationFrequency = this.FlimImageInfo.MasterModulationFrequency;
            // Must come after the FlimImageInfo assignment, because the TauRef setter writes into
            // FlimImageInfo.
            this.TauRef = this.FlimImageInfo.TauRef;
            this.FileTime = null;
            
            AddAveragedImages();

            if (bIntensityOnly)
            {
                AddIntensityImage();
            }
            else
            {
                AddCalculatedImages(true);
            }
        }

        //
        // PRIVATE:
        //

        private void LoadFromCamWareFile(string sFileName, bool bContainsCorrection)
        {
            // Pages alternate between tap A and tap B. The phase step between pairs is 360°
            // divided by iPhaseCount, which is the page count halved when the file contains
            // correction pages and the full page count otherwise.
            using (Tiff tif = Tiff.Open(sFileName, "r"))
            {
                int iWidth;
                int iHeight;
                int iBitsperpixel;
                int iSamplesPerPixel;
                int iPhaseImageCount = tif.NumberOfDirectories();
                int iImageCount;

                if (bContainsCorrection)
                {
                    iImageCount = 2;
                }
                else
                {
                    iImageCount = 1;
                }

                int iPhaseCount = iPhaseImageCount / iImageCount;

                // These files carry no FLIM parameters, so FlimImageInfo is cleared and the
                // modulation frequency and TauRef stay null.
                this.FlimImageInfo = null;

                for (short i = 0; i < iPhaseImageCount; i++)
                {
                    tif.SetDirectory(i);

                    iWidth = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    iHeight = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    iBitsperpixel = tif.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
                    iSamplesPerPixel = tif.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();

                    // Pages that are not single-sample 16-bit images of positive size add no
                    // image. Later pages keep their phase because it is derived from the page
                    // index i.
                    if (!((iBitsperpixel == 16) && (iSamplesPerPixel == 1) && (iWidth > 0) && (iHeight > 0)))
                    {
                        StringBuilder msg = new StringBuilder();
                        msg.AppendFormat("Invalid page number {0} found", i);
                        msg.AppendFormat("in file {0}", sFileName);
                        continue;
                    }

                    // checked makes an oversized page throw OverflowException. Each scanline is
                    // iWidth × 2 bytes long and is read to its own row offset in the buffer.
                    byte[] imgArray = new byte[checked(iWidth * iHeight * 2)];
                    int i2;
                    for (i2 = 0; i2 < iHeight; i2++)
                    {
                        tif.ReadScanline(imgArray, i2 * iWidth * 2, i2, 0);
                    }

                    Image newImage = new Image(iWidth, iHeight, MatType.CV_16UC1);
                    Marshal.Copy(imgArray, 0, newImage.cvMat.Data, imgArray.Length);
                    // Dividing by 4 maps the 16-bit range onto 14 bits (0–16383), matching
                    // ScaleMax; SaveToFile multiplies by 4 again.
                    newImage.cvMat = newImage.cvMat / 4.0;	// 16-bit --> 14-bit

                    // Example with 4 pages and no correction: the pages get 0°, 180°, 90° and
                    // 270°. With correction, the same 4 pages give 0°, 180°, 180° and 0°, so pages
                    // sharing a Phi are averaged together later.
                    float fTap = ((i % 2) * 180);
                    float fPhase = (float)((i / 2) * (360.0 / iPhaseCount));
                    float fPhi = (fTap + fPhase) % 360;

                    newImage.Phi = fPhi;
                    newImage.Name = "tap=" + ((i % 2 == 0) ? "A" : "B") + ", phi=" + Convert.ToString(fPhi) + "°";
                    newImage.ImageType = ImageType.FLIM_raw;
                    newImage.ScaleMin = 0.0;
                    newImage.ScaleMax = 16383.0;
                    newImage.ParentList = this;
                    Add(newImage);
                }
            }
        }

        /// <summary>
        /// Reads each page's FLIM tag, timestamp, camera model and page name. FlimImageInfo is
        /// replaced on every page, so after the loop it holds the last page's values, and those
        /// supply dFmod and dTauRef.
        /// </summary>
        private void LoadFromNativeFile(string sFileName)
        {
            // The extender is installed only for the duration of the read, and the previous one is
            // restored afterwards, also when the read throws.
            m_FlimTagExtender = Tiff.SetTagExtender(FlimTagExtender);
            try
            {
                using (Tiff tif = Tiff.Open(sFileName, "r"))
                {
                    int iWidth;
                    int iHeight;
                    int iBitsperpixel;
                    int iSamplesPerPixel;
                    int iPhaseImageCount = tif.NumberOfDirectories();
                    string sImageName;

                    for (short i = 0; i < iPhaseImageCount; i++)
                    {
                        tif.SetDirectory(i);

                        this.FlimImageInfo = new FlimImageInfo(tif.GetField(TIFFTAG_FLIM)[0].ToUIntArray());
                        this.FlimImageInfo.TimeStampString = tif.GetField(TiffTag.DATETIME)[0].ToString();
                        DateTime ts;
                        // Tries the format this class writes first, then German and then US
                        // culture parsing. If all three fail, ts keeps DateTime.MinValue, because
                        // a failed TryParse sets its out value to that.
                        if (!DateTime.TryParseExact(this.FlimImageInfo.TimeStampString, TIFFTAG_DATETIMEFORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out ts))
                        {
                            if (!DateTime.TryParse(this.FlimImageInfo.TimeStampString, new CultureInfo("de-DE"), DateTimeStyles.None, out ts))
                            {
                                DateTime.TryParse(this.FlimImageInfo.TimeStampString, new CultureInfo("en-US"), DateTimeStyles.None, out ts);
                            }
                        }
                        this.FlimImageInfo.TimeStamp = ts;
                        this.FlimImageInfo.CameraModel = tif.GetField(TiffTag.MODEL)[0].ToString();
                        sImageName = tif.GetField(TiffTag.PAGENAME)[0].ToString();

                        iWidth = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                        iHeight = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                        iBitsperpixel = tif.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
                        iSamplesPerPixel = tif.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();

                        if (!((iBitsperpixel == 16) && (iSamplesPerPixel == 1) && (iWidth > 0) && (iHeight > 0)))
                        {
                            StringBuilder msg = new StringBuilder();
                            msg.AppendFormat("Invalid page number {0} found", i);
                            msg.AppendFormat("in file {0}", sFileName);
                            continue;
                        }

                        byte[] imgArray = new byte[checked(iWidth * iHeight * 2)];
                        int i2;
                        for (i2 = 0; i2 < iHeight; i2++)
                        {
                            tif.ReadScanline(imgArray, i2 * iWidth * 2, i2, 0);
                        }

                        Image newImage = new Image(iWidth, iHeight, MatType.CV_16UC1);
                        Marshal.Copy(imgArray, 0, newImage.cvMat.Data, imgArray.Length);
                        newImage.cvMat = newImage.cvMat / 4.0;	// 16-bit --> 14-bit
                        // Unlike CamWare-type files, Phi here comes from the phase angle stored in
                        // each page, not from the page index.
                        newImage.Phi = (float)this.FlimImageInfo.PhaseAngle;
                        newImage.Name = sImageName;
                        newImage.ImageType = ImageType.FLIM_raw;
                        newImage.ScaleMin = 0.0;
                        newImage.ScaleMax = 16383.0;
                        newImage.ParentList = this;
                        Add(newImage);
                    }
                }
            }
            finally
            {
                Tiff.SetTagExtender(m_FlimTagExtender);
            }
            this.dFmod = this.FlimImageInfo.MasterModulationFrequency;
            this.dTauRef = this.FlimImageInfo.TauRef;
        }

        /// <summary>
        /// Groups FLIM_raw images by exact Phi equality, sums each group in double precision and
        /// divides by the count kept in Tag. Example: raw pages at 0°, 180°, 180° and 0° give two
        /// averages named "0°" and "180°", each the mean of two pages. The averages are collected
        /// in avgList and added only after the scan over Items, which adding during enumeration
        /// would break. Returns the number of averaged images added.
        /// </summary>
        private int AddAveragedImages()
        {
            int iNumberOfImages = 0;

            List<Image> avgList = new List<Image>();

            foreach (Image item in Items)
            {
                if (item.ImageType == ImageType.FLIM_raw)
                {
                    bool bNewImage = false;
                    foreach (Image avgItem in avgList)
                    {
                        if ((avgItem.ImageType == ImageType.FLIM_averaged) && (avgItem.Phi == item.Phi))
                        {
                            Mat cvTempImage = new Mat(); 
                            item.cvMat.ConvertTo(cvTempImage, MatType.CV_64FC1);
                            avgItem.cvMat = avgItem.cvMat + cvTempImage;
                            // Tag counts the summed pages while grouping and is reset to 0 once
                            // the sum has been divided.
                            avgItem.Tag++;
                            avgItem.ScaleMin = item.ScaleMin;
                            avgItem.ScaleMax = item.ScaleMax;
                            bNewImage = true;
                            break;
                        }
                    }
                    if (!bNewImage)
                    {
                        Image averagedImage = new Image(item, MatType.CV_64FC1);
                        averagedImage.ImageType = ImageType.FLIM_averaged;
                        averagedImage.eColourScale = ColourScale.Grayscale;
                        averagedImage.Name = item.Phi + "°";
                        averagedImage.Phi = item.Phi;
                        averagedImage.Tag = 1;
                        averagedImage.ScaleMin = item.ScaleMin;
                        averagedImage.ScaleMax = item.ScaleMax;
                        avgList.Add(averagedImage);
                    }
                }
            }

            foreach (Image avgItem in avgList)
            {
                avgItem.cvMat /= avgItem.Tag;
                avgItem.Tag = 0;
                avgItem.ParentList = this;
                this.Add(avgItem);
                iNumberOfImages++;
            }

            return iNumberOfImages;
        }

        /// <summary>
        /// Computes the same Intensity image as AddCalculatedImages, without modulation or phase,
        /// and always auto-scales it.
        /// </summary>
        private int AddIntensityImage()
        {
            int iNumberOfImages = 0;
            Size cvReferenceSize = new Size(0, 0);

            List<Image> imgList = new List<Image>();

            foreach (Image item in Items)
            {
                if (item.ImageType == ImageType.FLIM_averaged)
                {
                    // Only averaged images of the same size as the first one found are used;
                    // others are left out of the sum.
                    if ((imgList.Count == 0) || (cvReferenceSize == item.cvMat.Size()))
                    {
                        cvReferenceSize = item.cvMat.Size();
                        imgList.Add(item);
                    }
                }
            }

            Mat cvIntensityImage = Mat.Zeros(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);

            foreach (Image img in imgList)
            {
                cvIntensityImage += img.cvMat;
            }
            Image imageIntensityImage = new Image();
            imageIntensityImage.ImageType = ImageType.Calculated;
            imageIntensityImage.eDisplayType = DisplayType.Normal;
            imageIntensityImage.eColourScale = ColourScale.Grayscale;
            // Dividing the sum by count × 16384 maps a mean at 14-bit full scale to 1.0.
            imageIntensityImage.cvMat = cvIntensityImage / (imgList.Count * 16384.0);
            imageIntensityImage.Name = "Intensity";

            imageIntensityImage.ScaleMin = 0;
            imageIntensityImage.ScaleMax = 1.0;
            imageIntensityImage.AutoScale();

            imageIntensityImage.SavedByDefault = true;
            imageIntensityImage.ParentList = this;
            this.Add(imageIntensityImage);
            iNumberOfImages++;

            return iNumberOfImages;
        }

        /// <summary>
        /// Forms, per pixel, the first Fourier component of the averaged images over their phase
        /// angles. Example: four images at PhiRad 0, π/2, π and 3π/2 with values 1500, 1000, 500
        /// and 1000 give SumCos 1000, SumSin 0, magnitude 1000 and an intensity sum of 4000. That
        /// yields modulation 2 × 1000 / 4000 = 0.5 and intensity 4000 / (4 × 16384) ≈ 0.061.
        /// Returns 3, the number of images added.
        /// </summary>
        private int AddCalculatedImages(bool bAutoScale)
        {
            int iNumberOfImages = 0;
            Size cvReferenceSize = new Size(0, 0);

            List<Image> imgList = new List<Image>();

            foreach (Image item in Items)
            {
                if (item.ImageType == ImageType.FLIM_averaged)
                {
                    if ((imgList.Count == 0) || (cvReferenceSize == item.cvMat.Size()))
                    {
                        cvReferenceSize = item.cvMat.Size();
                        imgList.Add(item);
                    }
                }
            }

            Mat cvSumCos = Mat.Zeros(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);
            Mat cvSumSin = Mat.Zeros(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);
            Mat cvIntensityImage = Mat.Zeros(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);

            foreach (Image img in imgList)
            {
                cvSumCos += img.cvMat * Math.Cos(-img.PhiRad);
                cvSumSin += img.cvMat * Math.Sin(-img.PhiRad);
                cvIntensityImage += img.cvMat;
            }
            Mat modImage = new Mat(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);
            Cv2.Magnitude(cvSumCos, cvSumSin, modImage);

            Mat phaseImage = new Mat(cvReferenceSize.Height, cvReferenceSize.Width, MatType.CV_64FC1);
            // Cv2.Phase returns radians in [0, 2π), and subtracting 2π shifts them into [−2π, 0);
            // the example above, with phase 0, ends at −2π.
            Cv2.Phase(cvSumCos, cvSumSin, phaseImage, false);
            phaseImage -= (Scalar)(2 * Math.PI);

            Mat cvFactor = 2.0 * modImage / cvIntensityImage;

            Image newImage = new Image();
            newImage.ImageType = ImageType.Calculated;
            newImage.eDisplayType = DisplayType.Normal;
            newImage.eColourScale = ColourScale.Grayscale;
            newImage.cvMat = cvIntensityImage / (imgList.Count * 16384.0);
            newImage.Name = "Intensity";

            newImage.ScaleMin = 0;
            newImage.ScaleMax = 1.0;
            if (bAutoScale)
            {
                newImage.AutoScale();
            }

            newImage.SavedByDefault = true;
            newImage.ParentList = this;
            this.Add(newImage);
            iNumberOfImages++;

            newImage = new Image();
            newImage.ImageType = ImageType.Calculated;
            newImage.eDisplayType = DisplayType.Normal;
            newImage.eColourScale = ColourScale.Jet;
            newImage.cvMat = cvFactor;
            newImage.Name = "Modulation";

            newImage.ScaleMin = 0;
            newImage.ScaleMax = 2.0;
            if (bAutoScale)
            {
                newImage.AutoScale();
            }
            // Modulation is not set SavedByDefault here, unlike Intensity.
            newImage.ParentList = this;
            this.Add(newImage);
            iNumberOfImages++;

            newImage = new Image();
            newImage.ImageType = ImageType.Calculated;
            newImage.eDisplayType = DisplayType.InvertedDegree;
            newImage.eColourScale = ColourScale.Jet;
            newImage.cvMat = phaseImage;
            newImage.Name = "Phase";

            // Phase is never auto-scaled here; it is shown through DisplayType.InvertedDegree with
            // a fixed 0–90 range.
            newImage.ScaleMin = 0;
            newImage.ScaleMax = 90;
            newImage.ParentList = this;
            this.Add(newImage);
            iNumberOfImages++;

            return iNumberOfImages;
        }

        /// <summary>
        /// Builds a 0/1 mask from the Calculated Intensity image, where pixels within [lower,
        /// upper] inclusive become 1. The levels use the normalized intensity scale, in which 1.0
        /// is 14-bit full scale. Without an Intensity image the mask is null, and assigning null
        /// clears all image masks and rebuilds the phasor plot from every pixel.
        /// </summary>
        public Mat CreateNoiseMask(double dNoiseLevelLower, double dNoiseLevelUpper)
        {
            Mat cvMask = null;

            foreach (Image img in Items)
            {
                if ((img.ImageType == ImageType.Calculated) && (img.Name == "Intensity"))
                {
                    cvMask = img.cvMat.InRange(dNoiseLevelLower, dNoiseLevelUpper);
                    // InRange marks accepted pixels with 255, and dividing by 255 turns them into
                    // 1.
                    cvMask = cvMask / 255;
                    break;
                }
            }
            NoiseMask = cvMask;

            return cvMask;
        }

        /// <summary>
        /// Writes only FLIM_raw images, one LZW-compressed page each, after switching this list to
        /// the native type and the given file name. Averaged and calculated images are not stored;
        /// loading the file again recomputes them.
        /// </summary>
        public void SaveToFile(string sFileName)
        {
            byte[] imgArray = { };
            ushort usDirectoryNumber = 0;
            ushort usImageCount = 0;
            this.sFileName = sFileName;
            fType = FlimFileType.Native;

            foreach (Image img in this)
            {
                if (img.ImageType == ImageType.FLIM_raw)
                {
                    // This count becomes the total page count in each page's PAGENUMBER tag.
                    usImageCount++;
                }
            }

            m_FlimTagExtender = Tiff.SetTagExtender(FlimTagExtender);

            using (Tiff tif = Tiff.Open(sFileName, "w"))
            {
                if (tif != null)
                {
                    Mat cvImage;
                    foreach (Image img in this)
                    {
                        if (img.ImageType == ImageType.FLIM_raw)
                        {
                            // Multiplying by 4 restores the 16-bit range that was divided out at
                            // load.
                            cvImage = img.cvMat * 4.0; // 14-bit --> 16-bit
                            usDirectoryNumber++;
                            imgArray = new byte[cvImage.Rows * cvImage.Cols * 2];
                            Marshal.Copy(cvImage.Data, imgArray, 0, imgArray.Length);
                            tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                            tif.SetField(TiffTag.IMAGEDESCRIPTION, "raw image");
                            tif.SetField(TiffTag.IMAGEWIDTH, cvImage.Cols);
                            tif.SetField(TiffTag.IMAGELENGTH, cvImage.Rows);
                            tif.SetField(TiffTag.BITSPERSAMPLE, 16);
                            tif.SetField(TiffTag.COMPRESSION, Compression.LZW);
                            tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                            tif.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                            tif.SetField(TiffTag.MAKE, "PCO");
                            tif.SetField(TiffTag.MODEL, this.FlimImageInfo.CameraModel);
                            tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                            tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                            tif.SetField(TiffTag.ROWSPERSTRIP, cvImage.Rows);
                            tif.SetField(TiffTag.MINSAMPLEVALUE, 0);
                            tif.SetField(TiffTag.MAXSAMPLEVALUE, 65535);
                            tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                            tif.SetField(TiffTag.SOFTWARE, "Look@FLIM");
                            tif.SetField(TiffTag.DATETIME, this.FlimImageInfo.TimeStamp.ToString(TIFFTAG_DATETIMEFORMAT, CultureInfo.InvariantCulture));
                            tif.SetField(TiffTag.PAGENAME, img.Name);
                            // PAGENUMBER holds this page's 0-based index and the total page count.
                            tif.SetField(TiffTag.PAGENUMBER, (ushort)(usDirectoryNumber - 1), usImageCount);
                            // PhaseAngle is overwritten for each page so that page's FLIM tag
                            // carries its own Phi, which LoadFromNativeFile reads back. Afterwards
                            // FlimImageInfo holds the last raw page's Phi.
                            this.FlimImageInfo.PhaseAngle = img.Phi;
                            tif.SetField(TIFFTAG_FLIM, (object)this.FlimImageInfo.FlimParameters);

                            //
                            // writing image data:
                            //
                            for (int i = 0; i < cvImage.Rows; i++)
                            {
                                tif.WriteScanline(imgArray, i * cvImage.Cols * 2, i, 0);
                            }
                            tif.WriteDirectory();
                        }
                    }
                }
            }
            Tiff.SetTagExtender(m_FlimTagExtender);
            // FileTime is refreshed from the newly written file's UTC creation time.
            this.FileTime = new FileInfo(sFileName).CreationTimeUtc;
        }

        /// <summary>
        /// Uses a 1024 × 1024 plot spanning −0.2 to 1.2 on both axes and discards the peak
        /// position.
        /// </summary>
        private Mat CalculatePhasorPlot(Image modImage, Image phaseImage)
        {
            double dDummy;

            return CalculatePhasorPlot(modImage.cvMat, phaseImage.cvMat, 1024, -0.2, 1.2, out dDummy, out dDummy);
        }

        /// <summary>
        /// Histograms each pixel's phasor (m·cos φ, −m·sin φ) into nSize × nSize bins over [dMin,
        /// dMax] on both axes. When cvNoiseMask is set, only pixels where it is nonzero are
        /// counted. The result is normalized so the fullest bin is 1, and the peak's real and
        /// imaginary coordinates are returned through the out parameters.
        /// </summary>
        private Mat CalculatePhasorPlot(Mat cvModImage, Mat cvPhaseImage, int nSize, double dMin, double dMax, out double dMaxReal, out double dMaxImag)
        {
            Mat cvPlot = new Mat();
            Mat cvRealPart = new Mat();
            Mat cvImagPart = new Mat();
            double minVal;
            double maxVal;
            Point minLoc;
            Point maxLoc;
            InputArray cvMask = null;
            if (cvNoiseMask != null)
            {
                cvMask = cvNoiseMask;
            }

            Cv2.PolarToCart(cvModImage, cvPhaseImage, cvRealPart, cvImagPart, false); // phase normalized to 2 * PI
            cvImagPart = cvImagPart * (-1.0); //invert imaginary axis
            cvRealPart.ConvertTo(cvRealPart, MatType.CV_32FC1, 1.0);
            cvImagPart.ConvertTo(cvImagPart, MatType.CV_32FC1, 1.0);
            Mat[] src = { cvRealPart, cvImagPart };
            int[] channels = { 0, 1 }; //goes together with src
            Cv2.CalcHist(src, channels, cvMask, cvPlot, 2, new int[] { nSize, nSize }, new float[][] { new float[] { (float)dMin, (float)dMax }, new float[] { (float)dMin, (float)dMax } }, true, false);
            // Transposing puts the imaginary axis on rows and the real axis on columns, and
            // flipping the rows makes the imaginary axis grow upward in the image.
            cvPlot = cvPlot.Transpose().Flip(FlipMode.X);
            cvPlot.MinMaxLoc(out minVal, out maxVal, out minLoc, out maxLoc);
            cvPlot = cvPlot / maxVal;

            // Example with the defaults: the bin width is 1.4/1023 ≈ 0.001369, so a peak in column
            // 500 gives dMaxReal ≈ 0.001369 × 500 − 0.2 − 0.001369 ≈ 0.483.
            double dBinWidth = (dMax - dMin) / (nSize - 1);
            double dOrigin = dMin - dBinWidth;
            dMaxReal = dBinWidth * maxLoc.X + dOrigin;
            dMaxImag = dBinWidth * (nSize - maxLoc.Y) + dOrigin;

            return cvPlot;
        }
    }
}
