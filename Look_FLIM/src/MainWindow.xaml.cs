/*
 * Main ribbon window of a FLIM image viewer and recorder: it loads measurement and reference TIFF
 * sequences, drives a camera for preview and recorded sequences, computes result image lists from
 * the reference plus measurement or live data, and shows, exports and licenses all of it. Five
 * ImageList fields hold the shared state. Loading, recording and parameter edits replace those
 * lists and then call UpdateResults or UpdateLiveResultsOnly, which rebuild results and noise
 * masks and then the tree through PopulateTreeView. Selecting a tree item, directly or through
 * SelectImage, puts its image into the display grid. Most bound properties pass straight to the
 * camera and persist to the application settings, raising PropertyChanged so the ribbon controls
 * re-read dependent values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ImageTools;
using Camera;
using Fluent;
using Ookii.Dialogs.Wpf;
using System.Windows.Controls.Primitives;
using Licensing;
using Image = ImageTools.Image;
using CheckBox = System.Windows.Controls.CheckBox;
using LicenseManager = Licensing.LicenseManager;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One dialog shared by the measurement, reference and licence loaders; each caller sets
        /// extension, filter, start path and title before showing it, so every use starts from the
        /// values its caller chose.
        /// </summary>
        private VistaOpenFileDialog openFileDialog = new VistaOpenFileDialog();
        /// <summary>
        /// Created first in the constructor, because the camera threads and the licence manager
        /// both take it as an argument and most bound getters read it.
        /// </summary>
        public Camera.CameraControl camera;

        private LicenseManager licenseManager;
        /// <summary>
        /// Set on the first ContentRendered so the licence expiry check runs once, after the window
        /// is on screen, and not again on later renders.
        /// </summary>
        private bool bStartupInitialised = false;

        /// <summary>
        /// Built in the Loaded handler as major.minor.build-private from the assembly file version,
        /// e.g. 1.2.3-4; shown in the title and info dialog and embedded in licence requests.
        /// </summary>
        private string sSoftwareVersion;
        /// <summary>
        /// Directory and file name are kept apart; the asymmetry checkbox handlers rebuild the full
        /// path as directory + "\" + file name to reload the same file.
        /// </summary>
        private string sMeasurementDir, sMeasurementFile;
        private string sReferenceDir, sReferenceFile;
        private string sLicenseDir, sLicenseFile;
        private string sStatusMessage;
        /// <summary>
        /// The five image lists that every view derives from. Measurement and reference come from
        /// files or saved recordings, live comes from cameraThreads, and the two result lists are
        /// computed from the reference plus measurement or live data. Null means the list is
        /// absent.
        /// </summary>
        private ImageList measurementImageList = null;
        private ImageList referenceImageList = null;
        private ImageList resultImageList = null;
        private ImageList liveImageList = null;
        private ImageList liveResultImageList = null;
        /// <summary>
        /// Scaling kept across live frames: before a live list is replaced its scaling is merged in
        /// here, and the merged set is assigned to the next list, so a manual min/max survives new
        /// frames. The second list does the same for live results.
        /// </summary>
        private ImageScalingList liveScalingList = new ImageScalingList();
        private ImageScalingList liveResultScalingList = new ImageScalingList();
        /// <summary>
        /// The display control whose histogram and scale are current; set on mouse enter, on tree
        /// selection or by AddImageToGrid, and reset to null whenever the grid is rebuilt.
        /// </summary>
        private ImageDisplayControl currentDisplayControl = null;
        private int nCursorSize;
        /// <summary>
        /// Noise thresholds on a 0 to 1 scale; the lower one starts at the default 0 and the upper
        /// at 1.0, the full range the setters allow.
        /// </summary>
        private double dNoiseLevelLower, dNoiseLevelUpper = 1.0;
        /// <summary>
        /// Model of the export dialog's tree, rebuilt together with the image tree in
        /// PopulateTreeView and handed to SaveResultsDialog as its ItemsSource.
        /// </summary>
        private List<SaveTreeViewModel> saveTreeItems = new List<SaveTreeViewModel>();

        /// <summary>
        /// Label and value pair for unit combo boxes; Value is the multiplier that
        /// FactorisedValue.UnitFactor is matched against.
        /// </summary>
        public class UnitFactor
        {
            public string Label { get; set; }
            public double Value { get; set; }
        }
        /// <summary>
        /// A new list on each read. Its factors are the powers of 1000 that FactorisedValue picks,
        /// so 20e6 splits into 20 with factor 1E6 and that factor matches the "MHz" entry.
        /// </summary>
        public List<UnitFactor> FmodUnits
        {
            get
            {
                return new List<UnitFactor>()
                {
                    new UnitFactor() { Label = "kHz", Value = 1E3 },
                    new UnitFactor() { Label = "MHz", Value = 1E6 }
                };
            }
        }
        /// <summary>
        /// Same scheme for the reference lifetime: 2.5e-9 splits into mantissa 2.5 and factor 1E-9,
        /// which matches the "ns" entry.
        /// </summary>
        public List<UnitFactor> TauRefUnits
        {
            get
            {
                return new List<UnitFactor>()
                {
                    new UnitFactor() { Label = "ms", Value = 1E-3 },
                    new UnitFactor() { Label = "µs", Value = 1E-6 },
                    new UnitFactor() { Label = "ns", Value = 1E-9 },
                    new UnitFactor() { Label = "ps", Value = 1E-12 }
                };
            }
        }
        /// <summary>
        /// Size is the half-width of the cursor region, whose side is 2*Size+1: 1 gives 3x3, 4
        /// gives 9x9 and 10 gives 21x21, while 0 is a single point.
        /// </summary>
        public class CursorSizeItem
        {
            public string Label { get; set; }
            public int Size { get; set; }
        }
        public List<CursorSizeItem> CursorSizes
        {
            get
            {
                return new List<CursorSizeItem>()
                {
                    new CursorSizeItem() { Label = "point", Size = 0 },
                    new CursorSizeItem() { Label = "3x3", Size = 1 },
                    new CursorSizeItem() { Label = "9x9", Size = 4 },
                    new CursorSizeItem() { Label = "21x21", Size = 10 }
                };
            }
        }
        /// <summary>
        /// Label and value pairs that map camera parameter codes to combo box text; ushort for most
        /// camera settings, uint for pixel clocks.
        /// </summary>
        public class UShortParameter
        {
            public string Label { get; set; }
            public ushort Value { get; set; }
        }
        public class UIntParameter
        {
            public string Label { get; set; }
            public uint Value { get; set; }
        }
        /// <summary>
        /// Code 0 is internal and 1 external, as written to camera.SourceSelect and to the
        /// ModulationSourceSelect setting.
        /// </summary>
        public List<UShortParameter> ModulationSourceSelectList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "internal", Value = 0 },
                    new UShortParameter() { Label = "external", Value = 1 }
                };
            }
        }
        /// <summary>
        /// Codes written unchanged to camera.OutputWaveform and the ModulationOutputWaveform
        /// setting.
        /// </summary>
        public List<UShortParameter> ModulationOutputWaveformList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "none", Value = 0 },
                    new UShortParameter() { Label = "sine", Value = 1 },
                    new UShortParameter() { Label = "rect", Value = 2 }
                };
            }
        }
        /// <summary>
        /// Value is a code, not the count: codes 1 to 4 stand for 2, 4, 8 and 16 phases, and 0 for
        /// manual. PhaseSymmetry tests for 0 and PhaseOrder for codes above 1 (4 phases or more).
        /// ImageInfoToString also uses this list to turn a file's code into its label.
        /// </summary>
        public List<UShortParameter> PhaseNumberList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "manual", Value = 0 },
                    new UShortParameter() { Label = "2", Value = 1 },
                    new UShortParameter() { Label = "4", Value = 2 },
                    new UShortParameter() { Label = "8", Value = 3 },
                    new UShortParameter() { Label = "16", Value = 4 }
                };
            }
        }
        /// <summary>
        /// Code 1, "twice", is the only symmetry under which PhaseOrder is enabled and asymmetry
        /// correction may stay on; any other value makes the PhaseSymmetry setter switch correction
        /// off.
        /// </summary>
        public List<UShortParameter> PhaseSymmetryList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "singular", Value = 0 },
                    new UShortParameter() { Label = "twice", Value = 1 }
                };
            }
        }
        /// <summary>
        /// Code 1, "consecutive reverse pair", is the order that asymmetry correction needs; the
        /// AsymCorrection setter forces it.
        /// </summary>
        public List<UShortParameter> PhaseOrderList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "consecutive reverse sequence", Value = 0 },
                    new UShortParameter() { Label = "consecutive reverse pair", Value = 1 }
                };
            }
        }
        /// <summary>
        /// Code 0, "both", is the tap choice asymmetry correction needs; selecting a single tap
        /// makes the TapSelect setter switch correction off.
        /// </summary>
        public List<UShortParameter> TapSelectList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "both", Value = 0 },
                    new UShortParameter() { Label = "tap A", Value = 1 },
                    new UShortParameter() { Label = "tap B", Value = 2 }
                };
            }
        }
        /// <summary>
        /// Codes written to camera.AsymCorrection; 1 ("average") makes the setter force the phase
        /// symmetry, order and tap values that correction needs.
        /// </summary>
        public List<UShortParameter> AsymCorrectionList
        {
            get
            {
                return new List<UShortParameter>()
                {
                    new UShortParameter() { Label = "off", Value = 0 },
                    new UShortParameter() { Label = "average", Value = 1 }
                };
            }
        }
        /// <summary>
        /// Built from the camera's valid clocks on each read and labelled in MHz with four
        /// significant digits, e.g. 48000000 gives "48" and 12345678 gives "12.35". UpdateCameras
        /// raises its change after a camera has been opened.
        /// </summary>
        public List<UIntParameter> PixelClockList
        {
            get
            {
                List<UIntParameter> list = new List<UIntParameter>();
                foreach (uint pixelClock in camera.ValidPixelClocks)
                {
                    list.Add(new UIntParameter() { Label = (pixelClock / 1.0E6).ToString("G4"), Value = pixelClock });
                }
                return list;
            }
        }
        /// <summary>
        /// Splits a number into a mantissa times a power of 1000, so a text box edits the mantissa
        /// and a combo picks the unit. Either part can be set alone, and Value recomputes their
        /// product on every read.
        /// </summary>
        public class FactorisedValue
        {
            private double dMantissa;
            private double dFactor;

            /// <summary>
            /// Runs the Value setter, so the initial split follows the same power-of-1000 rule as
            /// any later assignment.
            /// </summary>
            public FactorisedValue(double dInitialValue)
            {
                Value = dInitialValue;
            }
            public double Value
            {
                get
                {
                    return dMantissa * dFactor;
                }
                set
                {
                    if (value != 0)
                    {
                        // The exponent is rounded down to a multiple of 3: 20e6 gives log10 7.30,
                        // /3 = 2.43, floor 2, factor 1e6 and mantissa 20; 5e-10 gives -9.30, /3 =
                        // -3.10, floor -4, factor 1e-12 and mantissa 500. Math.Log10 of a negative
                        // number is NaN, so a negative value leaves both parts NaN.
                        dFactor = Math.Pow(10, Math.Floor(Math.Log10(value) / 3) * 3);
                        dMantissa = value / dFactor;
                    }
                    else
                    {
                        // Zero has no logarithm, so it is stored as mantissa 0 with factor 1.
                        dFactor = 1;
                        dMantissa = 0;
                    }
                }
            }
            /// <summary>
            /// The Mantissa setter does not renormalise: 2000 with factor 1e3 stays as 2000 × 1e3
            /// until Value is set again.
            /// </summary>
            public double Mantissa
            {
                get
                {
                    return dMantissa;
                }
                set
                {
                    dMantissa = value;
                }
            }
            /// <summary>
            /// Setting the factor keeps the mantissa, so changing units rescales the value:
            /// mantissa 20 moved from 1e6 to 1e3 turns 20 MHz into 20 kHz.
            /// </summary>
            public double UnitFactor
            {
                get
                {
                    return dFactor;
                }
                set
                {
                    dFactor = value;
                }
            }
        };
        /// <summary>
        /// Holds the camera's master modulation frequency split for display. It is created from the
        /// saved setting in the constructor and refreshed from the camera by the MasterFrequency
        /// getters below.
        /// </summary>
        public FactorisedValue MasterFrequency
        {
            get;
            set;
        }
        /// <summary>
        /// Modulation frequency and reference lifetime passed to every result calculation; loading
        /// or saving a reference replaces or updates them.
        /// </summary>
        private FactorisedValue fvFmod;
        private FactorisedValue fvTauRef;

        /// <summary>
        /// The camera's image info is saved here when preview starts and put back when preview
        /// stops. The preview info is created in UpdateCameras; its index 3 holds the master
        /// frequency, which the frequency setters keep in step.
        /// </summary>
        private uint[] lastFlimImageInfo = null;
        private uint[] previewFlimImageInfo = null;
        /// <summary>
        /// Backing field loaded from settings; it is passed to cameraThreads when a single sequence
        /// or live view starts, not written to the camera here.
        /// </summary>
        private uint uiExposureTime;

        /// <summary>
        /// One-second auto-reset timer whose Elapsed handler writes memory use into the status
        /// text.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Runs acquisition and reports new live lists and intensity images through
        /// PropertyChanged, which LiveImageListChanged handles.
        /// </summary>
        private CameraThreads cameraThreads;

        /// <summary>
        /// Besides the measurement loader, SaveSequence also uses it as the save dialog's start
        /// folder.
        /// </summary>
        public string MeasurementDir
        {
            get
            {
                return sMeasurementDir;
            }
            set
            {
                sMeasurementDir = value;
                RaisePropertyChanged("MeasurementDir");
            }
        }
        /// <summary>
        /// Assigning this drives the measurement panel. A non-empty name needs measurementImageList
        /// to be loaded already, because the setter reads its ContainsCorrection, so every caller
        /// loads the list first and assigns the name afterwards.
        /// </summary>
        public string MeasurementFile
        {
            get
            {
                return sMeasurementFile;
            }
            set
            {
                sMeasurementFile = value;
                // An empty or null name means removal: the measurement list and the result list
                // derived from it are dropped and the panel hides; callers rebuild the tree
                // afterwards.
                if (string.IsNullOrEmpty(value))
                {
                    measurementImageList = null;
                    resultImageList = null;
                    measurementFileLabel.Visibility = System.Windows.Visibility.Collapsed;
                    measurementAsymCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                    measurementTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // ContainsCorrection is a nullable bool. Non-null means the file can be read
                    // with or without correction, so the label and the checkbox appear; null shows
                    // the plain text block instead.
                    if (measurementImageList.ContainsCorrection != null)
                    {
                        measurementFileLabel.Visibility = System.Windows.Visibility.Visible;
                        measurementAsymCheckBox.Visibility = System.Windows.Visibility.Visible;
                        measurementTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        measurementFileLabel.Visibility = System.Windows.Visibility.Collapsed;
                        measurementAsymCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                        measurementTextBlock.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                // Raised for every getter that reads sMeasurementFile or the image lists, so the
                // bound ribbon controls refresh together.
                RaisePropertyChanged("DataLoaded");
                RaisePropertyChanged("MeasurementLoaded");
                RaisePropertyChanged("ExportResultsEnabled");
                RaisePropertyChanged("ViewVisible");
                RaisePropertyChanged("MeasurementFile");
                RaisePropertyChanged("MeasurementInfo");
            }
        }
        /// <summary>
        /// Null when no measurement is loaded or the file is not a native one, as decided in
        /// ImageInfoToString.
        /// </summary>
        public string MeasurementInfo
        {
            get
            {
                return ImageInfoToString(measurementImageList);
            }
        }
        public string ReferenceDir
        {
            get
            {
                return sReferenceDir;
            }
            set
            {
                sReferenceDir = value;
                RaisePropertyChanged("ReferenceDir");
            }
        }
        /// <summary>
        /// Same precondition as MeasurementFile: a non-empty name needs referenceImageList to be
        /// loaded already, because the setter reads its ContainsCorrection.
        /// </summary>
        public string ReferenceFile
        {
            get
            {
                return sReferenceFile;
            }
            set
            {
                sReferenceFile = value;
                // Only the exact empty string counts as removal; any other string shows the
                // lifetime group.
                if (value != "")
                {
                    tauGroup.Visibility = System.Windows.Visibility.Visible;
                    if (referenceImageList.ContainsCorrection != null)
                    {
                        referenceFileLabel.Visibility = System.Windows.Visibility.Visible;
                        referenceAgeLabel.Visibility = System.Windows.Visibility.Visible;
                        referenceAsymCheckBox.Visibility = System.Windows.Visibility.Visible;
                        // The frequency group is shown only when the file carries correction
                        // information, together with the label, the age line and the checkbox.
                        freqGroup.Visibility = System.Windows.Visibility.Visible;
                        referenceTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        referenceFileLabel.Visibility = System.Windows.Visibility.Collapsed;
                        referenceAgeLabel.Visibility = System.Windows.Visibility.Collapsed;
                        referenceAsymCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                        freqGroup.Visibility = System.Windows.Visibility.Collapsed;
                        referenceTextBlock.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    // Live results depend on the reference too, so they are dropped along with the
                    // data results; the live list itself stays.
                    referenceImageList = null;
                    resultImageList = null;
                    liveResultImageList = null;
                    referenceFileLabel.Visibility = System.Windows.Visibility.Collapsed;
                    referenceAgeLabel.Visibility = System.Windows.Visibility.Collapsed;
                    referenceAsymCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                    freqGroup.Visibility = System.Windows.Visibility.Collapsed;
                    tauGroup.Visibility = System.Windows.Visibility.Collapsed;
                    referenceTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                }
                RaisePropertyChanged("DataLoaded");
                RaisePropertyChanged("ReferenceLoaded");
                RaisePropertyChanged("ExportResultsEnabled");
                RaisePropertyChanged("ViewVisible");
                RaisePropertyChanged("ReferenceFile");
                RaisePropertyChanged("ReferenceAge");
                RaisePropertyChanged("ReferenceInfo");
            }
        }
        /// <summary>
        /// Text for the reference panel: how old the reference is and, when a measurement is
        /// loaded, how much older or younger it is than that measurement.
        /// </summary>
        public string ReferenceAge
        {
            get
            {
                if (referenceImageList == null)
                    return "";
                else
                {
                    string sAge;
                    // One "now" is shared by both ages, so the gap between them does not drift
                    // with the time spent between reads.
                    DateTime dtNow = DateTime.UtcNow;
                    TimeSpan tsReferenceAge;
                    // Without a file time the age is reported as unknown, even when a recording
                    // stamp exists.
                    if (referenceImageList.FileTime == null)
                        return "age unknown";
                    else
                    {
                        // The recording stamp is preferred when its Ticks are positive; the
                        // null-conditional makes a missing FlimImageInfo compare as null, so the
                        // file time is used instead.
                        if (referenceImageList.FlimImageInfo?.TimeStamp.Ticks > 0)
                            tsReferenceAge = dtNow - referenceImageList.FlimImageInfo.TimeStamp;
                        else
                            tsReferenceAge = dtNow - referenceImageList.FileTime.Value;

                        // Bands: under 1 hour, then "one hour" up to 2 hours, then whole hours
                        // below 2 days, then whole days. E.g. 30.5 hours gives "30 hours old", and
                        // 50 hours gives TotalDays 2.08 and "2 days old".
                        if (tsReferenceAge.TotalDays < 2.0)
                        {
                            if (tsReferenceAge.TotalHours < 1.0)
                                sAge = "less than one hour old";
                            else if (tsReferenceAge.TotalHours < 2.0)
                                sAge = "one hour old";
                            else
                                sAge = Math.Floor(tsReferenceAge.TotalHours).ToString() + " hours old";
                        }
                        else
                            sAge = Math.Floor(tsReferenceAge.TotalDays).ToString() + " days old";

                        // With a measurement loaded the text continues with the gap between the
                        // two recordings.
                        if (measurementImageList != null)
                        {
                            TimeSpan tsMeasurementAge;
                            // For the measurement the same stamp-then-file-time choice applies;
                            // the fallback reads FileTime.Value, so it relies on the measurement
                            // having a file time.
                            if (measurementImageList.FlimImageInfo?.TimeStamp.Ticks > 0)
                                tsMeasurementAge = dtNow - measurementImageList.FlimImageInfo.TimeStamp;
                            else
                                tsMeasurementAge = dtNow - measurementImageList.FileTime.Value;

                            // The difference is measurement age minus reference age: a reference
                            // 30 hours old and a measurement 2 hours old give -28 hours, printed
                            // as "28 hours older than measurement".
                            tsMeasurementAge -= tsReferenceAge;

                            // Native reference files put the comparison on its own line; other
                            // files join it on one line with " and ".
                            if (referenceImageList.IsNativeFile)
                                sAge += "\r\n";
                            else
                                sAge += " and ";

                            // Duration() takes the absolute value, so the same bands apply
                            // whichever recording is older; the sign is checked separately below.
                            if (tsMeasurementAge.Duration().TotalDays < 2.0)
                            {
                                if (tsMeasurementAge.Duration().TotalHours < 1.0)
                                    sAge += "less than one hour";
                                else if (tsMeasurementAge.Duration().TotalHours < 2.0)
                                    sAge += "one hour";
                                else
                                    sAge += Math.Floor(tsMeasurementAge.Duration().TotalHours).ToString() + " hours";
                            }
                            else
                                sAge += Math.Floor(tsMeasurementAge.Duration().TotalDays).ToString() + " days";

                            // A negative difference means the measurement is younger, i.e. the
                            // reference is the older one.
                            if (tsMeasurementAge.Ticks < 0)
                                sAge += " older";
                            else
                                sAge += " younger";
                            sAge += " than measurement";
                        }
                    }
                    return sAge;
                }
            }
        }
        /// <summary>
        /// Null for a missing or non-native reference, as decided in ImageInfoToString; for a
        /// native reference it includes ReferenceAge.
        /// </summary>
        public string ReferenceInfo
        {
            get
            {
                return ImageInfoToString(referenceImageList);
            }
        }
        public string LicenseDir
        {
            get
            {
                return sLicenseDir;
            }
            set
            {
                sLicenseDir = value;
                RaisePropertyChanged("LicenseDir");
            }
        }
        public string LicenseFile
        {
            get
            {
                return sLicenseFile;
            }
            set
            {
                sLicenseFile = value;
                RaisePropertyChanged("LicenseFile");
            }
        }
        /// <summary>
        /// The getter re-splits the camera's current frequency on each read, so the factor fits the
        /// present value; it returns null when the camera reports no frequency, leaving the combo
        /// unselected.
        /// </summary>
        public double? MasterFrequencyUnitFactor
        {
            get
            {
                double? dFreq = camera.MasterModulationFrequency;
                if (dFreq != null)
                {
                    MasterFrequency.Value = dFreq.Value;
                    return MasterFrequency.UnitFactor;
                }
                else
                    return null;
            }
            set
            {
                if (value != null)
                {
                    // A new factor keeps the mantissa, so the product changes; it is sent to the
                    // camera, mirrored into the preview info and saved as whole hertz, with the
                    // (uint) cast dropping any fraction.
                    MasterFrequency.UnitFactor = value.Value;
                    camera.MasterModulationFrequency = MasterFrequency.Value;
                    if (previewFlimImageInfo != null)
                    {
                        previewFlimImageInfo[3] = (uint)MasterFrequency.Value;
                    }
                    Properties.Settings.Default.MasterFrequency = (uint)MasterFrequency.Value;
                    Properties.Settings.Default.Save();
                }
            }
        }
        public double? MasterFrequencyMantissa
        {
            get
            {
                // The getter refreshes MasterFrequency and the preview info from the camera before
                // returning the mantissa, so both track changes made elsewhere.
                double? dFreq = camera.MasterModulationFrequency;
                if (dFreq != null)
                {
                    MasterFrequency.Value = dFreq.Value;
                    if (previewFlimImageInfo != null)
                    {
                        previewFlimImageInfo[3] = (uint)MasterFrequency.Value;
                    }
                    return MasterFrequency.Mantissa;
                }
                else
                    return null;
            }
            set
            {
                if (value != null)
                {
                    // An edited mantissa is multiplied by the current factor and sent to the
                    // camera, and the preview info follows.
                    MasterFrequency.Mantissa = value.Value;
                    camera.MasterModulationFrequency = MasterFrequency.Value;
                    if (previewFlimImageInfo != null)
                    {
                        previewFlimImageInfo[3] = (uint)MasterFrequency.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Pure pass-through to the camera; unlike the other camera parameters it is not written to
        /// the settings.
        /// </summary>
        public float? RelativePhase
        {
            get
            {
                return camera.RelativePhase;
            }
            set
            {
                camera.RelativePhase = value;
                RaisePropertyChanged("RelativePhase");
            }
        }
        /// <summary>
        /// Phase number code as listed in PhaseNumberList; the setter writes the camera and the
        /// settings and then updates the controls that depend on it.
        /// </summary>
        public ushort? PhaseNumber
        {
            get
            {
                return camera.PhaseNumber;
            }
            set
            {
                camera.PhaseNumber = value;
                Properties.Settings.Default.PhaseNumber = value.Value;
                Properties.Settings.Default.Save();
                // Read back from the camera after the write. Manual (code 0) switches asymmetry
                // correction off through its setter; any other code only makes the correction
                // combo re-read its enabled state.
                if (PhaseNumber == 0)
                {
                    AsymCorrection = 0;
                }
                else
                {
                    RaisePropertyChanged("AsymCorrection");
                }
                // Symmetry, order and image count all depend on the phase number, so their
                // controls are refreshed.
                RaisePropertyChanged("PhaseSymmetry");
                RaisePropertyChanged("PhaseOrder");
                RaisePropertyChanged("SequenceImageCount");
            }
        }
        /// <summary>
        /// Besides returning the symmetry, the getter updates PhaseSymmetryEnabled. It returns null
        /// when the phase number is unknown or manual, so the combo shows no selection.
        /// </summary>
        public ushort? PhaseSymmetry
        {
            get
            {
                ushort? symmetry = camera.PhaseSymmetry;
                ushort? number = PhaseNumber;
                PhaseSymmetryEnabled = (number != null) && (number != 0);
                RaisePropertyChanged("PhaseSymmetryEnabled");
                if (PhaseSymmetryEnabled)
                    return symmetry;
                else
                    return null;
            }
            set
            {
                camera.PhaseSymmetry = value;
                Properties.Settings.Default.PhaseSymmetry = value.Value;
                Properties.Settings.Default.Save();
                // Any symmetry other than "twice" switches asymmetry correction off through its
                // setter.
                if (value != 1)
                {
                    AsymCorrection = 0;
                }
                RaisePropertyChanged("PhaseSymmetry");
                RaisePropertyChanged("PhaseOrder");
                RaisePropertyChanged("SequenceImageCount");
            }
        }
        public bool PhaseSymmetryEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Enabled only with symmetry code 1 and phase number code above 1. The getter reads the
        /// PhaseSymmetry getter, which refreshes PhaseSymmetryEnabled as a side effect; null is
        /// returned while disabled.
        /// </summary>
        public ushort? PhaseOrder
        {
            get
            {
                ushort? order = camera.PhaseOrder;
                ushort? symmetry = PhaseSymmetry;
                ushort? number = PhaseNumber;
                PhaseOrderEnabled = (symmetry == 1) && (number > 1);
                RaisePropertyChanged("PhaseOrderEnabled");
                if (PhaseOrderEnabled)
                    return order;
                else
                    return null;
            }
            set
            {
                camera.PhaseOrder = value;
                Properties.Settings.Default.PhaseOrder = value.Value;
                Properties.Settings.Default.Save();
                // Any order other than "reverse pair" switches asymmetry correction off.
                if (value != 1)
                {
                    AsymCorrection = 0;
                }
                RaisePropertyChanged("PhaseOrder");
            }
        }
        public bool PhaseOrderEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Tap choice as listed in TapSelectList; it changes the image count, so SequenceImageCount
        /// is raised.
        /// </summary>
        public ushort? TapSelect
        {
            get
            {
                return camera.TapSelect;
            }
            set
            {
                camera.TapSelect = value;
                Properties.Settings.Default.TapSelect = value.Value;
                Properties.Settings.Default.Save();
                // Selecting a single tap switches asymmetry correction off.
                if (value != 0)
                {
                    AsymCorrection = 0;
                }
                RaisePropertyChanged("SequenceImageCount");
            }
        }
        /// <summary>
        /// The getter also refreshes AsymCorrectionEnabled: correction can be picked only when the
        /// phase number is not manual.
        /// </summary>
        public ushort? AsymCorrection
        {
            get
            {
                if (PhaseNumber == 0)
                {
                    AsymCorrectionEnabled = false;
                    RaisePropertyChanged("AsymCorrectionEnabled");
                }
                else
                {
                    AsymCorrectionEnabled = true;
                    RaisePropertyChanged("AsymCorrectionEnabled");
                }
                return camera.AsymCorrection;
            }
            set
            {
                camera.AsymCorrection = value;
                Properties.Settings.Default.AsymCorrection = value.Value;
                Properties.Settings.Default.Save();
                // Turning "average" on forces symmetry twice, order reverse pair and both taps.
                // Each of those setters resets AsymCorrection only for other values, so these
                // assignments do not undo the value just set; PhaseSymmetry raises PhaseOrder too,
                // but TapSelect does not raise itself, hence the explicit notifications.
                if (value == 1)
                {
                    PhaseSymmetry = 1;
                    PhaseOrder = 1;
                    TapSelect = 0;
                    RaisePropertyChanged("PhaseOrder");
                    RaisePropertyChanged("TapSelect");
                }
                RaisePropertyChanged("AsymCorrection");
                RaisePropertyChanged("SequenceImageCount");
            }
        }
        public bool AsymCorrectionEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Computed by the camera from the phase, tap and correction settings; every setter that
        /// changes one of those raises it.
        /// </summary>
        public ushort SequenceImageCount
        {
            get
            {
                return camera.SequenceImageCount;
            }
        }
        /// <summary>
        /// Stored and persisted only; the value reaches the camera when TakeImageButton_Click or
        /// PreviewImageButton_Checked starts acquisition.
        /// </summary>
        public uint ExposureTime
        {
            get
            {
                return uiExposureTime;
            }
            set
            {
                uiExposureTime = value;
                Properties.Settings.Default.ExposureTime = value;
                Properties.Settings.Default.Save();
            }
        }
        public uint? PixelClock
        {
            get
            {
                return camera.PixelClock;
            }
            set
            {
                camera.PixelClock = value;
                RaisePropertyChanged("PixelClock");
            }
        }
        /// <summary>
        /// The change check means saving and recomputing happen only on a real change.
        /// UpdateResults rebuilds both result lists with the new modulation frequency.
        /// </summary>
        public double FmodUnitFactor
        {
            get
            {
                return fvFmod.UnitFactor;
            }
            set
            {
                bool bChanged = value != fvFmod.UnitFactor;
                fvFmod.UnitFactor = value;
                if (bChanged)
                {
                    Properties.Settings.Default.fMod = fvFmod.Value;
                    Properties.Settings.Default.Save();
                    RaisePropertyChanged("FmodUnitFactor");
                    UpdateResults();
                }
            }
        }
        /// <summary>
        /// Same as the unit factor: a changed mantissa is persisted as the full product and the
        /// results are recomputed.
        /// </summary>
        public double FmodMantissa
        {
            get
            {
                return fvFmod.Mantissa;
            }
            set
            {
                bool bChanged = value != fvFmod.Mantissa;
                fvFmod.Mantissa = value;
                if (bChanged)
                {
                    Properties.Settings.Default.fMod = fvFmod.Value;
                    Properties.Settings.Default.Save();
                    RaisePropertyChanged("FmodMantissa");
                    UpdateResults();
                }
            }
        }
        /// <summary>
        /// Reference lifetime unit; like the frequency properties, a real change saves the product
        /// and recomputes the results.
        /// </summary>
        public double TauRefUnitFactor
        {
            get
            {
                return fvTauRef.UnitFactor;
            }
            set
            {
                bool bChanged = value != fvTauRef.UnitFactor;
                fvTauRef.UnitFactor = value;
                if (bChanged)
                {
                    Properties.Settings.Default.tauRef = fvTauRef.Value;
                    Properties.Settings.Default.Save();
                    RaisePropertyChanged("TauRefUnitFactor");
                    UpdateResults();
                }
            }
        }
        /// <summary>
        /// Mantissa of the reference lifetime; a changed value persists fvTauRef.Value and
        /// recomputes the results.
        /// </summary>
        public double TauRefMantissa
        {
            get
            {
                return fvTauRef.Mantissa;
            }
            set
            {
                bool bChanged = value != fvTauRef.Mantissa;
                fvTauRef.Mantissa = value;
                if (bChanged)
                {
                    Properties.Settings.Default.tauRef = fvTauRef.Value;
                    Properties.Settings.Default.Save();
                    RaisePropertyChanged("TauRefMantissa");
                    UpdateResults();
                }
            }
        }
        /// <summary>
        /// Writes the camera first, then persists through value.Value, so the value must be
        /// non-null when the setter is called.
        /// </summary>
        public ushort? ModulationSourceSelect
        {
            get
            {
                return camera.SourceSelect;
            }
            set
            {
                camera.SourceSelect = value;
                Properties.Settings.Default.ModulationSourceSelect = value.Value;
                Properties.Settings.Default.Save();
                RaisePropertyChanged("ModulationSourceSelect");
            }
        }
        public ushort? ModulationOutputWaveform
        {
            get
            {
                return camera.OutputWaveform;
            }
            set
            {
                camera.OutputWaveform = value;
                Properties.Settings.Default.ModulationOutputWaveform = value.Value;
                Properties.Settings.Default.Save();
                RaisePropertyChanged("ModulationOutputWaveform");
            }
        }
        /// <summary>
        /// Status bar text, set before and after long operations such as loading, calculating and
        /// saving.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return sStatusMessage;
            }
            set
            {
                sStatusMessage = value;
                RaisePropertyChanged("StatusMessage");
                // Invoke at Render priority with an empty action returns only after queued work of
                // that priority and above has run, so the new message is drawn before the long
                // UI-thread work its callers start next.
                Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
            }
        }
        /// <summary>
        /// Null while the camera is closed, so the bound text shows nothing.
        /// </summary>
        public string SensorTemperature
        {
            get
            {
                if (camera.IsOpen)
                    return String.Format("image sensor {0}°C", camera.SensorTemperature);
                else
                    return null;
            }
        }
        /// <summary>
        /// Priority order: health error bit 8 gives red, health warning bit 8 gives yellow, and a
        /// reading more than 1 degree from the setpoint gives blue (e.g. setpoint 20, reading 22);
        /// otherwise the theme's foreground brush is used.
        /// </summary>
        public Brush SensorTemperatureColour
        {
            get
            {
                if ((camera.HealthError & 8) != 0)
                    return Brushes.Tomato;
                else if ((camera.HealthWarning & 8) != 0)
                    return Brushes.Yellow;
                else if (camera.SensorTemperature < (camera.SensorTemperatureSetpoint - 1) || camera.SensorTemperature > (camera.SensorTemperatureSetpoint + 1))
                    return Brushes.LightSkyBlue;
                else
                    return Application.Current.FindResource("ForegroundBrush") as Brush;
            }
        }
        public string CameraTemperature
        {
            get
            {
                if (camera.IsOpen)
                    return String.Format("camera {0}°C", camera.CameraTemperature);
                else
                    return null;
            }
        }
        /// <summary>
        /// Same scheme as the sensor colour, but it tests bit 4 of the health flags and has no
        /// setpoint band.
        /// </summary>
        public Brush CameraTemperatureColour
        {
            get
            {
                if ((camera.HealthError & 4) != 0)
                    return Brushes.Tomato;
                else if ((camera.HealthWarning & 4) != 0)
                    return Brushes.Yellow;
                else
                    return Application.Current.FindResource("ForegroundBrush") as Brush;
            }
        }

        /// <summary>
        /// Visible as soon as the display grid holds at least one control; ClearImage,
        /// AddImageToGrid and tree selection raise it.
        /// </summary>
        public Visibility ImageSettingsVisible
        {
            get
            {
                if (imageGrid.Count > 0)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// These compare against "", which the constructor assigns, so before any file is loaded
        /// they read false and never meet null.
        /// </summary>
        public bool MeasurementLoaded
        {
            get
            {
                return sMeasurementFile != "";
            }
        }
        public bool ReferenceLoaded
        {
            get
            {
                return sReferenceFile != "";
            }
        }
        public bool DataLoaded
        {
            get
            {
                return sReferenceFile != "" || sMeasurementFile != "";
            }
        }
        /// <summary>
        /// Shown only with the reference-processing licence; UpdateDataResults and
        /// UpdateLiveResults check the export button's visibility before calculating results.
        /// </summary>
        public Visibility ExportResultsVisible
        {
            get
            {
                if (licenseManager.HasLicense(LicenseType.ImageReferenceProcessing))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Export needs measurement or live data; a reference alone is not enough.
        /// </summary>
        public bool ExportResultsEnabled
        {
            get
            {
                return measurementImageList != null || liveImageList != null;
            }
        }
        /// <summary>
        /// Any loaded list, including a reference on its own, shows the view controls.
        /// </summary>
        public Visibility ViewVisible
        {
            get
            {
                if (measurementImageList != null || liveImageList != null || referenceImageList != null)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public double NoiseLevelLower
        {
            get
            {
                return dNoiseLevelLower;
            }
            set
            {
                // Accepted only inside 0..1, when different from the stored value and below the
                // upper level; e.g. with upper 0.5, setting 0.7 is rejected and the stored value
                // stays.
                if (value >= 0.0 && value <= 1.0 && dNoiseLevelLower != value && dNoiseLevelUpper > value)
                {
                    dNoiseLevelLower = value;
                    UpdateNoiseMask();
                }
                // Raised even for a rejected value, so the bound text box goes back to the stored
                // number.
                RaisePropertyChanged("NoiseLevelLower");
            }
        }
        public double NoiseLevelUpper
        {
            get
            {
                return dNoiseLevelUpper;
            }
            set
            {
                // Mirror of the lower-level rule: accepted only inside 0..1, when changed and
                // above the lower level.
                if (value >= 0.0 && value <= 1.0 && dNoiseLevelUpper != value && dNoiseLevelLower < value)
                {
                    dNoiseLevelUpper = value;
                    UpdateNoiseMask();
                }
                RaisePropertyChanged("NoiseLevelUpper");
            }
        }
        public int CursorSize
        {
            get
            {
                return nCursorSize;
            }
            // Pushed to the existing grid at once; controls created later take it from
            // CreateDisplayControl.
            set
            {
                nCursorSize = value;
                imageGrid.CursorSize = nCursorSize;
                RaisePropertyChanged("CursorSize");
            }
        }
        public Visibility CameraTabVisibility
        {
            get
            {
                // Uses HasFeature, while UpdateCameras gates the camera itself with HasLicense for
                // the same licence type.
                if (licenseManager.HasFeature(LicenseType.ImageRecording))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility CameraConnected
        {
            get
            {
                // Hidden rather than Collapsed, so the indicator keeps its space in the layout.
                if (camera.IsOpen)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returned as a StringBuilder built anew on each read; a serial of 0 writes an empty line
        /// instead, so the following lines stay in the same place.
        /// </summary>
        public StringBuilder CameraInfo
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (camera.IsOpen)
                {
                    sb.AppendLine(camera.Model);
                    sb.AppendLine("connected to " + camera.Interface);
                    if (camera.SerialNumber != 0)
                        sb.AppendLine("serial " + camera.SerialNumber.ToString());
                    else
                        sb.AppendLine();
                    sb.AppendLine("version information:");
                    sb.Append(camera.FirmwareVersions);
                }
                else
                    sb.AppendLine("not connected");
                return sb;
            }
        }
        /// <summary>
        /// LiveImageAvailable is true for any live list, LiveDataImageAvailable only for a recorded
        /// one, since preview lists can't be saved as data.
        /// </summary>
        public bool LiveImageAvailable
        {
            get
            {
                return (liveImageList != null);
            }
        }
        public bool LiveDataImageAvailable
        {
            get
            {
                return (liveImageList != null) && !liveImageList.IsPreviewImage;
            }
        }
        public string CustomerName
        {
            get
            {
                return licenseManager.CustomerName;
            }
        }
        /// <summary>
        /// Always the inverse of IsMultiview. IsMultiview has no change notification of its own;
        /// ViewModeRadioButton_Unchecked raises it.
        /// </summary>
        public bool IsSingleview
        {
            get
            {
                return !IsMultiview;
            }
        }
        public bool IsMultiview
        {
            get;
            set;
        }
        /// <summary>
        /// Read when display controls are created and when the zoom radio buttons change.
        /// </summary>
        public bool FitToWindow
        {
            get;
            set;
        }
        /// <summary>
        /// The recording orientation is handed to cameraThreads for acquisition; the view
        /// orientation is applied to each display control.
        /// </summary>
        public ImageTools.ImageOrientation RecordingOrientation
        {
            get;
            set;
        }
        public ImageTools.ImageOrientation ViewOrientation
        {
            get;
            set;
        }

        public MainWindow()
        {
            InitializeComponent();

            // Camera before threads and licence manager, since both take it; the health handler
            // forwards camera property changes to the bindings.
            camera = new Camera.CameraControl();
            camera.PropertyChanged += new PropertyChangedEventHandler(HealthStatusChanged);
            cameraThreads = new CameraThreads(camera);
            cameraThreads.PropertyChanged += new PropertyChangedEventHandler(LiveImageListChanged);

            // The licence manager gets the public key resource, the camera and the last check
            // time; a licence string stored by ReadLicenseButton_Click is loaded when present.
            licenseManager = new LicenseManager(Properties.Resources.PublicKey, camera, Properties.Settings.Default.LastCheck);
            if (Properties.Settings.Default.LicenseString != "")
            {
                licenseManager.LoadLicenseString(Properties.Settings.Default.LicenseString);
            }
            // The three split values are restored from settings here; UpdateCameras later pushes
            // the master frequency to an opened camera.
            MasterFrequency = new FactorisedValue(Properties.Settings.Default.MasterFrequency);
            uiExposureTime = Properties.Settings.Default.ExposureTime;
            fvFmod = new FactorisedValue(Properties.Settings.Default.fMod);
            fvTauRef = new FactorisedValue(Properties.Settings.Default.tauRef);

            RecordingOrientation = ImageTools.ImageOrientation.Up;
            ViewOrientation = ImageTools.ImageOrientation.Up;

            // Assigning "" runs the removal branch of both setters, which sets the initial panel
            // visibilities and makes the Loaded properties false; no list is dereferenced in that
            // branch.
            MeasurementFile = "";
            ReferenceFile = "";

            // The bindings read the camera, the licence and the values above, so the window
            // becomes their data context only once those exist.
            DataContext = this;

            // The timer is only configured here; its Elapsed handler writes the memory figure into
            // StatusMessage.
            timer = new System.Timers.Timer(1000);
            timer.AutoReset = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Central notifier; many setters and handlers raise other properties' names through it so
        /// dependent controls re-read their getters.
        /// </summary>
        private void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        /// <summary>
        /// Handles camera property changes: an error code either closes a disconnected camera or
        /// shows the camera's error text, and anything else is forwarded to the bindings.
        /// </summary>
        public void HealthStatusChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender as CameraControl != camera)
            {
                return;
            }
            if (e.PropertyName == "LastErrorCode")
            {
                int errorCode = camera.LastErrorCode;
                // These two codes are handled as a lost connection: live view is stopped before
                // the camera is closed and the user is told; any other code shows the camera's own
                // text for it.
                if (errorCode == -1607196667 || errorCode == -2144067578)
                {
                    cameraThreads.StopLiveView();
                    CloseCamera();
                    MessageBox.Show("The camera has been disconnected!", "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(camera.GetErrorText(errorCode), "Camera Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Other camera property names are forwarded unchanged, which works where the
                // window exposes a property of the same name; temperature and health changes also
                // raise the colour properties that derive from them.
                RaisePropertyChanged(e.PropertyName);
                if (e.PropertyName == "SensorTemperature" || e.PropertyName == "SensorTemperatureSetpoint")
                {
                    RaisePropertyChanged("SensorTemperatureColour");
                }
                else if (e.PropertyName == "HealthWarning" || e.PropertyName == "HealthError")
                {
                    RaisePropertyChanged("SensorTemperatureColour");
                    RaisePropertyChanged("CameraTemperatureColour");
                    RaisePropertyChanged("PowerSupplyTemperatureColour");
                }
            }
        }
        /// <summary>
        /// Reacts to cameraThreads: a new live list replaces liveImageList and refreshes results,
        /// tree and selection, while a new intensity image goes into the small live panel.
        /// </summary>
        public void LiveImageListChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender as CameraThreads != cameraThreads)
            {
                return;
            }
            if (e.PropertyName == "LiveImageList")
            {
                ImageList imgList = cameraThreads.LiveImageList;
                // Scaling of the outgoing recorded list is merged before it is dropped and applied
                // to the incoming one; preview lists neither give nor take scaling.
                if (liveImageList != null && !liveImageList.IsPreviewImage)
                {
                    liveScalingList.Merge(liveImageList.ScalingInfo);
                }
                liveImageList = imgList;
                if (imgList != null && !imgList.IsPreviewImage)
                {
                    liveImageList.ScalingInfo = liveScalingList;
                }
                // Recomputes live results and the live noise mask and rebuilds the tree, while
                // keeping the current display.
                UpdateLiveResultsOnly();
                // With nothing displayed yet, the new list's intensity image is chosen; otherwise
                // the same list type, image type and name as before are selected again, so the
                // view follows new frames.
                if (currentDisplayControl == null)
                {
                    SelectIntensityImage(liveImageList);
                }
                else if (currentDisplayControl.ImageType != ImageType.None && currentDisplayControl.ImageName != null)
                {
                    SelectImage(currentDisplayControl.ImageListType, currentDisplayControl.ImageType, currentDisplayControl.ImageName);
                }
                RaisePropertyChanged("LiveImageAvailable");
                RaisePropertyChanged("LiveDataImageAvailable");
                RaisePropertyChanged("ExportResultsEnabled");
                RaisePropertyChanged("ViewVisible");
                // Recording was disabled by TakeImageButton_Click and is enabled again once a list
                // arrives.
                recordSequenceButton.IsEnabled = true;

                // The small intensity panel is cleared once a full list has arrived; the next
                // intensity image creates a new control.
                liveIntensityImagePanel.Children.Clear();
            }
            else if (e.PropertyName == "LiveIntensityImage")
            {
                ImageDisplayControl idc;
                // A single control is reused for every intensity frame; any other child count
                // makes it start over with a fresh one that fits the window.
                if (liveIntensityImagePanel.Children.Count != 1)
                {
                    liveIntensityImagePanel.Children.Clear();
                    idc = new ImageDisplayControl(Brushes.Black);
                    idc.FitToWindow = true;
                    liveIntensityImagePanel.Children.Add(idc);
                }
                else
                {
                    idc = liveIntensityImagePanel.Children[0] as ImageDisplayControl;
                }
                idc.Width = imageTreeView.ActualWidth;
                idc.Image = cameraThreads.LiveIntensityImage;
            }
        }
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // GC.GetTotalMemory(true) forces a collection before measuring; the figure is shown in
            // thousands of bytes.
            StatusMessage = (GC.GetTotalMemory(true) / 1000).ToString();
        }
        private void MainRibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // e.g. file version parts 1, 2, 3 and 4 give "1.2.3-4".
            sSoftwareVersion = fileVersion.FileMajorPart + "." + fileVersion.FileMinorPart + "." +
                fileVersion.FileBuildPart + "-" + fileVersion.FilePrivatePart;
            Title = Application.Current.MainWindow.GetType().Assembly.GetName().Name + " v" + sSoftwareVersion;

            // Raised once the window is loaded, so the unit combos select the entry that matches
            // the stored factors.
            RaisePropertyChanged("FmodUnitFactor");
            RaisePropertyChanged("TauRefUnitFactor");

            // Camera setup and licence text happen after the window is up, so the status message
            // can show while cameras are searched.
            UpdateCameras();

            UpdateLicenseText();
        }
        private void MainRibbonWindow_Closed(object sender, EventArgs e)
        {
            if (cameraThreads != null)
            {
                // Live view is stopped before the settings save, and the licence manager's last
                // check time is stored for the next start.
                cameraThreads.StopLiveView();
            }
            Properties.Settings.Default.LastCheck = licenseManager.LastCheck;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Multi-line description of a native image list for the info panels; it returns null for a
        /// missing or non-native list, which hides the details.
        /// </summary>
        private string ImageInfoToString(ImageList imgList)
        {
            if (imgList == null || !imgList.IsNativeFile)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();

            FlimImageInfo fii = imgList.FlimImageInfo;
            sb.AppendLine(Path.GetFileName(imgList.FileName));
            // Only reference lists include the age text.
            if (imgList.ImageListType == ImageListType.ReferenceList)
            {
                sb.AppendLine(ReferenceAge);
            }
            sb.AppendLine("directory: " + Path.GetDirectoryName(imgList.FileName));
            // Ticks of 0 means no parsed stamp, so the raw stamp string from the file is shown
            // instead of a converted time.
            if (fii.TimeStamp.Ticks == 0)
            {
                sb.AppendLine("recording time: " + fii.TimeStampString);
            }
            else
            {
                sb.AppendLine("recording time: " + fii.TimeStamp.ToLocalTime().ToString());
            }
            if (imgList.FileTime != null)
            {
                sb.AppendLine("file time: " + imgList.FileTime.Value.ToLocalTime().ToString());
            }
            sb.AppendLine("camera model: " + fii.CameraModel);
            sb.AppendLine("camera serial: " + fii.CameraSerial);
            sb.AppendLine("exposure time: " + fii.ExposureTime + "ms");
            sb.AppendLine("modulation frequency: " + fii.MasterModulationFrequency + "Hz");
            sb.AppendLine("relative phase: " + fii.RelativePhase + "°");
            // Codes stored in the file are turned into labels through the same lists the combos
            // use; a code found in no list writes no line.
            foreach (UShortParameter phaseNumber in PhaseNumberList)
            {
                if (phaseNumber.Value == fii.PhaseNumber)
                {
                    sb.AppendLine("phase number: " + phaseNumber.Label);
                    break;
                }
            }
            foreach (UShortParameter phaseSymmetry in PhaseSymmetryList)
            {
                if (phaseSymmetry.Value == fii.PhaseSymmetry)
                {
                    sb.AppendLine("phase symmetry: " + phaseSymmetry.Label);
                    break;
                }
            }
            foreach (UShortParameter phaseOrder in PhaseOrderList)
            {
                if (phaseOrder.Value == fii.PhaseOrder)
                {
                    sb.AppendLine("phase order: " + phaseOrder.Label);
                    break;
                }
            }
            foreach (UShortParameter tapSelect in TapSelectList)
            {
                if (tapSelect.Value == fii.TapSelect)
                {
                    sb.AppendLine("tap select: " + tapSelect.Label);
                    break;
                }
            }
            foreach (UShortParameter asymCorr in AsymCorrectionList)
            {
                if (asymCorr.Value == fii.AsymCorrection)
                {
                    sb.AppendLine("asymmetry correction: " + asymCorr.Label);
                    break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Carries scale limits and selection from an old list to its replacement, for calculated
        /// and phasor plot images matched by type and name, so reloading or recomputing keeps the
        /// user's view.
        /// </summary>
        private void CopyImageSettings(ImageList srcList, ref ImageList dstList)
        {
            if (srcList == null || dstList == null)
            {
                return;
            }
            foreach (Image src in srcList)
            {
                if (src.ImageType == ImageType.Calculated || src.ImageType == ImageType.PhasorPlot)
                {
                    foreach (Image dst in dstList)
                    {
                        if (dst.ImageType == src.ImageType && dst.Name == src.Name)
                        {
                            // An auto-scaled source leaves the new image's own scale untouched;
                            // selection is copied either way.
                            if (!src.IsAutoScaled)
                            {
                                dst.ScaleMin = src.ScaleMin;
                                dst.ScaleMax = src.ScaleMax;
                            }
                            dst.IsSelected = src.IsSelected;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads a TIFF sequence as the reference (bRef true) or the measurement list, recomputes
        /// the results and selects the new intensity image; it returns the number of images loaded.
        /// </summary>
        private int LoadTIFFImages(string fileName, bool bRef, ImageTools.FlimFileType fType)
        {
            // The previous override cursor is restored at the end, so nested wait cursors unwind
            // correctly.
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            StatusMessage = "Loading file...";

            string prefix = bRef ? "Ref" : "";
            ImageList img = new ImageList(fileName, prefix, fType, true);
            if (bRef)
            {
                img.ImageListType = ImageTools.ImageListType.ReferenceList;
                // Settings are copied from the list being replaced before the field is
                // overwritten, so reloading the same file through an asymmetry checkbox keeps
                // scaling and selection.
                CopyImageSettings(referenceImageList, ref img);
                referenceImageList = img;
                if (img.FlimImageInfo != null)
                {
                    // A reference file brings its own modulation frequency; its lifetime replaces
                    // fvTauRef only when positive, and because that creates a new object the
                    // lifetime properties are raised.
                    fvFmod.Value = img.FlimImageInfo.MasterModulationFrequency;
                    if (img.FlimImageInfo.TauRef > 0)
                    {
                        fvTauRef = new FactorisedValue(img.FlimImageInfo.TauRef);
                        RaisePropertyChanged("TauRefUnitFactor");
                        RaisePropertyChanged("TauRefMantissa");
                    }
                }
                // Reference images start unchecked in the export tree.
                foreach (Image image in referenceImageList)
                {
                    image.SavedByDefault = false;
                }
            }
            else
            {
                img.ImageListType = ImageTools.ImageListType.DataList;
                CopyImageSettings(measurementImageList, ref img);
                measurementImageList = img;
                // The reference age text depends on the measurement, so it is refreshed.
                RaisePropertyChanged("ReferenceAge");
                RaisePropertyChanged("ReferenceInfo");
            }

            // Results are computed before the selection, because UpdateResults rebuilds the tree
            // that SelectIntensityImage searches.
            UpdateResults();
            if (bRef)
            {
                SelectIntensityImage(referenceImageList);
            }
            else
            {
                SelectIntensityImage(measurementImageList);
            }

            StatusMessage = "Ready.";
            Mouse.OverrideCursor = cursor;
            return img.Count;
        }
        /// <summary>
        /// Data results exist only when reference and measurement are both loaded and the export
        /// button is visible; in every other case the field is set to null.
        /// </summary>
        private void UpdateDataResults()
        {
            if (referenceImageList != null && exportResultsButton.Visibility == Visibility.Visible)
            {
                if (measurementImageList != null)
                {
                    // The result list is computed from the reference and measurement with the
                    // current modulation frequency and lifetime.
                    ImageList img = new ImageList(referenceImageList, measurementImageList, "Result", fvFmod.Value, fvTauRef.Value, true);
                    img.ImageListType = ImageListType.DataResultList;
                    CopyImageSettings(resultImageList, ref img);
                    resultImageList = img;
                    return;
                }
            }
            resultImageList = null;
        }
        /// <summary>
        /// Same as the data results, but for a recorded live list; preview lists never get results.
        /// </summary>
        private void UpdateLiveResults()
        {
            if (referenceImageList != null && exportResultsButton.Visibility == Visibility.Visible)
            {
                if (liveImageList != null && !liveImageList.IsPreviewImage)
                {
                    ImageList img = new ImageList(referenceImageList, liveImageList, "Result", fvFmod.Value, fvTauRef.Value, true);
                    img.ImageListType = ImageListType.LiveResultList;
                    // The outgoing live result list's scaling is merged before replacement, and
                    // the shared scaling set is put on the new list.
                    liveResultScalingList.Merge(liveResultImageList);
                    liveResultImageList = img;
                    liveResultImageList.ScalingInfo = liveResultScalingList;
                    return;
                }
            }
            liveResultImageList = null;
        }
        /// <summary>
        /// Lighter refresh for each new live list: no data results are recomputed and the histogram
        /// is not redrawn, only the live parts and the grid.
        /// </summary>
        private void UpdateLiveResultsOnly()
        {
            UpdateLiveResults();
            UpdateLiveNoiseMaskOnly();
            // The shown control is remembered because PopulateTreeView calls UpdateImageDisplay,
            // which sets currentDisplayControl to null.
            ImageDisplayControl shownControl = currentDisplayControl;
            PopulateTreeView();
            if (shownControl != null)
            {
                SelectImage(shownControl.ImageListType, shownControl.ImageType, shownControl.ImageName);
            }
        }
        /// <summary>
        /// Full recomputation after loading or a parameter change: data and live results, both
        /// noise masks, the tree, and the previous selection restored.
        /// </summary>
        private void UpdateResults()
        {
            StatusMessage = "Calculating results...";
            UpdateDataResults();
            UpdateLiveResults();
            UpdateNoiseMask();
            ImageDisplayControl shownControl = currentDisplayControl;
            PopulateTreeView();
            if (shownControl != null)
            {
                SelectImage(shownControl.ImageListType, shownControl.ImageType, shownControl.ImageName);
            }
            StatusMessage = "Ready.";
        }
        /// <summary>
        /// Rebuilds the image tree and the export tree from the five lists; the layout of both
        /// trees follows this order.
        /// </summary>
        private void PopulateTreeView()
        {
            // The null check lets setters and handlers that run before the tree exists call this
            // safely.
            if (imageTreeView == null)
            {
                return;
            }
            imageTreeView.Items.Clear();

            saveTreeItems.Clear();

            TreeViewItem viewRootNode;
            SaveTreeViewModel saveRootNode;

            // Data results are nested under the measurement root and live results under the live
            // root; when their file list is null the out node is null and AddCalcImageList puts
            // the results at top level.
            AddFileImageList(referenceImageList, out viewRootNode, out saveRootNode);
            AddFileImageList(measurementImageList, out viewRootNode, out saveRootNode);
            AddCalcImageList(resultImageList, viewRootNode, saveRootNode);
            AddFileImageList(liveImageList, out viewRootNode, out saveRootNode);
            AddCalcImageList(liveResultImageList, viewRootNode, saveRootNode);

            // An empty tree gets a placeholder item and a fixed column width; otherwise the
            // display is rebuilt and the column sizes to its content.
            if (imageTreeView.Items.Count == 0)
            {
                ClearImage();
                imageTreeView.Items.Add(new TreeViewItem() { Header = "no image loaded" });
                imageTreeViewColumn.Width = new GridLength(150);
            }
            else
            {
                UpdateImageDisplay();
                imageTreeViewColumn.Width = GridLength.Auto;
            }
        }
        /// <summary>
        /// Depth-first search for the tree item whose Tag is this exact Image object, compared by
        /// reference.
        /// </summary>
        private TreeViewItem CheckTreeViewItemForImage(TreeViewItem tvItem, Image image)
        {
            if (tvItem.Tag is Image && tvItem.Tag == image)
            {
                return tvItem;
            }
            foreach (TreeViewItem item in tvItem.Items)
            {
                TreeViewItem res = CheckTreeViewItemForImage(item, image);
                if (res != null)
                {
                    return res;
                }
            }
            return null;
        }
        /// <summary>
        /// Every file and result list has a calculated image named "Intensity", which is the
        /// default view after loading.
        /// </summary>
        private void SelectIntensityImage(ImageList imageList)
        {
            SelectImage(imageList, ImageType.Calculated, "Intensity");
        }
        private void SelectLiveImage(ImageType imageType, string imageName)
        {
            SelectImage(liveImageList, imageType, imageName);
        }
        /// <summary>
        /// Maps a list type back to the field holding that list, so a selection remembered by type
        /// survives the list object being replaced.
        /// </summary>
        private void SelectImage(ImageListType imageListType, ImageType imageType, string imageName)
        {
            switch (imageListType)
            {
                case ImageListType.DataList:
                    SelectImage(measurementImageList, imageType, imageName);
                    break;
                case ImageListType.DataResultList:
                    SelectImage(resultImageList, imageType, imageName);
                    break;
                case ImageListType.LiveList:
                    SelectImage(liveImageList, imageType, imageName);
                    break;
                case ImageListType.LiveResultList:
                    SelectImage(liveResultImageList, imageType, imageName);
                    break;
                case ImageListType.ReferenceList:
                    SelectImage(referenceImageList, imageType, imageName);
                    break;
            }
        }
        /// <summary>
        /// Finds the first image of the given type and name, then selects its tree item; selecting
        /// raises SelectedItemChanged, which displays it in single view. A missing list or image
        /// leaves the selection unchanged.
        /// </summary>
        private void SelectImage(ImageList imageList, ImageType imageType, string imageName)
        {
            int offset = 0;
            if (imageList == null)
            {
                return;
            }
            for (; offset < imageList.Count; offset++)
            {
                if (imageList[offset].ImageType == imageType && imageList[offset].Name == imageName)
                {
                    break;
                }
            }
            if (offset >= imageList.Count)
            {
                return;
            }
            foreach (TreeViewItem item in imageTreeView.Items)
            {
                TreeViewItem res = CheckTreeViewItemForImage(item, imageList[offset]);
                if (res != null)
                {
                    res.IsSelected = true;
                    break;
                }
            }
        }
        private void ClearImage()
        {
            imageGrid.Clear();
            RaisePropertyChanged("ImageSettingsVisible");
        }
        /// <summary>
        /// Tree item for one image: a checkbox shown only in multi view plus the name, with the
        /// Image kept in Tag for selection and lookup.
        /// </summary>
        private TreeViewItem CreateItemFromImage(Image image)
        {
            StackPanel stackPanel = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            CheckBox checkBox = new CheckBox() { Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            checkBox.Click += new RoutedEventHandler(ImageTreeViewItem_CheckBoxClick);
            // This binding has no Source, so it resolves against the inherited DataContext, the
            // window, and follows IsMultiview.
            Binding bindingVisibility = new Binding("IsMultiview");
            bindingVisibility.Mode = BindingMode.OneWay;
            bindingVisibility.Converter = new System.Windows.Controls.BooleanToVisibilityConverter();
            checkBox.SetBinding(CheckBox.VisibilityProperty, bindingVisibility);
            // IsChecked binds two-way by default, so ticking the box writes Image.IsSelected,
            // which CopyImageSettings carries over to replacement lists.
            Binding bindingChecked = new Binding("IsSelected");
            bindingChecked.Source = image;
            checkBox.SetBinding(CheckBox.IsCheckedProperty, bindingChecked);
            stackPanel.Children.Add(checkBox);
            stackPanel.Children.Add(new TextBlock() { Text = image.Name });
            return new TreeViewItem() { Header = stackPanel, Tag = image };
        }
        /// <summary>
        /// Adds a file list as a root with "raw images" and "calculated images" branches and
        /// registers its calculated images for export; both root nodes come back as out values so
        /// results can be nested under them.
        /// </summary>
        private void AddFileImageList(ImageList imageList, out TreeViewItem viewRootNode, out SaveTreeViewModel saveRootNode)
        {
            viewRootNode = null;
            saveRootNode = null;
            if (imageList == null)
            {
                return;
            }
            TreeViewItem rootNode = new TreeViewItem() { Header = Path.GetFileName(imageList.FileName), IsExpanded = true};
            SaveTreeViewModel saveItem = new SaveTreeViewModel(Path.GetFileName(imageList.FileName), imageList.ResultFileAppendix);
            TreeViewItem rawNode = new TreeViewItem() { Header = "raw images" };
            TreeViewItem calcNode = new TreeViewItem() { Header = "calculated images", IsExpanded = true};
            for (int offset = 0; offset < imageList.Count; offset++)
            {
                // Averaged images become the phase nodes; calculated images go to both trees,
                // pre-checked for export according to SavedByDefault.
                switch (imageList[offset].ImageType)
                {
                    case ImageType.FLIM_averaged:
                        rawNode.Items.Add(CreateItemFromImage(imageList[offset]));
                        break;
                    case ImageType.Calculated:
                        calcNode.Items.Add(CreateItemFromImage(imageList[offset]));
                        saveItem.AddChild(new SaveTreeViewModel(imageList[offset].Name, imageList[offset]) { IsChecked = imageList[offset].SavedByDefault });
                        break;
                }
            }
            // Second pass: each raw image is nested under the averaged image with the same Phi; a
            // raw image whose Phi matches no averaged image is left out of the tree.
            for (int offsetRaw = 0; offsetRaw < imageList.Count; offsetRaw++)
            {
                if (imageList[offsetRaw].ImageType == ImageType.FLIM_raw)
                {
                    for (int offsetPhi = 0; offsetPhi < rawNode.Items.Count; offsetPhi++)
                    {
                        TreeViewItem phiItem = (TreeViewItem)rawNode.Items[offsetPhi];
                        if (phiItem.Tag != null && ((Image)phiItem.Tag).Phi == imageList[offsetRaw].Phi)
                        {
                            phiItem.Items.Add(CreateItemFromImage(imageList[offsetRaw]));
                            break;
                        }
                    }
                }
            }
            rootNode.Items.Add(rawNode);
            rootNode.Items.Add(calcNode);
            imageTreeView.Items.Add(rootNode);

            viewRootNode = rootNode;

            saveTreeItems.Add(saveItem);
            saveRootNode = saveItem;
        }
        /// <summary>
        /// Adds a results list, with calculated and phasor plot images only, to both trees, under
        /// the given roots when provided and at top level otherwise.
        /// </summary>
        private void AddCalcImageList(ImageList imageList, TreeViewItem viewRootNode=null, SaveTreeViewModel saveRootNode=null)
        {
            if (imageList == null)
            {
                return;
            }
            TreeViewItem rootNode = new TreeViewItem() { Header = "Results", IsExpanded = true };
            SaveTreeViewModel saveItem = new SaveTreeViewModel("Results", imageList.ResultFileAppendix);
            for (int offset = 0; offset < imageList.Count; offset++)
            {
                if((imageList[offset].ImageType == ImageType.Calculated) || (imageList[offset].ImageType == ImageType.PhasorPlot))
                {
                    rootNode.Items.Add(CreateItemFromImage(imageList[offset]));
                    saveItem.AddChild(new SaveTreeViewModel(imageList[offset].Name, imageList[offset]) { IsChecked = imageList[offset].SavedByDefault });
                }
            }
            if (viewRootNode == null)
            {
                imageTreeView.Items.Add(rootNode);
            }
            else
            {
                viewRootNode.Items.Add(rootNode);
            }
            if (saveRootNode == null)
            {
                saveTreeItems.Add(saveItem);
            }
            else
            {
                saveRootNode.AddChild(saveItem);
            }
        }
        private void LoadDataButton_Click(object sender, RoutedEventArgs e)
        {
            openFileDialog.DefaultExt = "tif";
            openFileDialog.Filter = "TIFF images|*.tif";
            // Falls back to the last data folder from the settings; the trailing backslash makes
            // the dialog open inside that folder.
            if (string.IsNullOrEmpty(MeasurementDir))
            {
                openFileDialog.FileName = Properties.Settings.Default.DataDir + @"\";
            }
            else
            {
                openFileDialog.FileName = MeasurementDir + @"\";
            }
            openFileDialog.Title = "Load Measurement Image";

            ImageTools.FlimFileType type;
            int bitDepth;
            if (openFileDialog.ShowDialog() == true)
            {
                // ValidateFile supplies the file type that the loader needs; an unsupported file
                // gets an error message and nothing is loaded.
                if (ImageTools.ImageFile.ValidateFile(openFileDialog.FileName, out bitDepth, out type))
                {
                    // Loading comes before assigning MeasurementFile, because that setter reads
                    // the loaded list.
                    LoadTIFFImages(openFileDialog.FileName, false, type);

                    MeasurementFile = Path.GetFileName(openFileDialog.FileName);
                    MeasurementDir = Path.GetDirectoryName(openFileDialog.FileName);
                    Properties.Settings.Default.DataDir = MeasurementDir;
                    Properties.Settings.Default.Save();
                    // Shows whether the list was loaded with correction; a null ContainsCorrection
                    // counts as unchecked.
                    measurementAsymCheckBox.IsChecked = measurementImageList.ContainsCorrection == true;
                }
                else
                {
                    MessageBox.Show("This image type is not supported!", "Invalid Image File", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private void LoadReferenceButton_Click(object sender, RoutedEventArgs e)
        {
            openFileDialog.DefaultExt = "tif";
            openFileDialog.Filter = "TIFF images|*.tif";
            if (string.IsNullOrEmpty(ReferenceDir))
            {
                openFileDialog.FileName = Properties.Settings.Default.DataDir + @"\";
            }
            else
            {
                openFileDialog.FileName = ReferenceDir + @"\";
            }
            openFileDialog.Title = "Load Reference Image";

            ImageTools.FlimFileType type;
            int bitDepth;
            // Same sequence as the measurement loader: validate, load the list, then assign the
            // file name that reads it.
            if (openFileDialog.ShowDialog() == true && ImageTools.ImageFile.ValidateFile(openFileDialog.FileName, out bitDepth, out type))
            {
                LoadTIFFImages(openFileDialog.FileName, true, type);

                ReferenceFile = Path.GetFileName(openFileDialog.FileName);
                ReferenceDir = Path.GetDirectoryName(openFileDialog.FileName);
                Properties.Settings.Default.DataDir = ReferenceDir;
                Properties.Settings.Default.Save();
                referenceAsymCheckBox.IsChecked = referenceImageList.ContainsCorrection == true;
            }
        }
        private void RemoveReferenceButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the name drops the reference and both result lists; the view then falls
            // back to measurement, then live data, and otherwise shows nothing.
            ReferenceFile = "";

            PopulateTreeView();
            if (measurementImageList != null)
            {
                SelectIntensityImage(measurementImageList);
            }
            else if (liveImageList != null)
            {
                SelectIntensityImage(liveImageList);
            }
            else
            {
                ClearImage();
            }
        }
        private void RemoveDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the name drops the measurement and data results; the view falls back to
            // live data, then the reference.
            MeasurementFile = "";

            PopulateTreeView();
            if (liveImageList != null)
            {
                SelectIntensityImage(liveImageList);
            }
            else if (referenceImageList != null)
            {
                SelectIntensityImage(referenceImageList);
            }
            else
            {
                ClearImage();
            }
            // Without a measurement, the reference age loses its comparison part.
            RaisePropertyChanged("ReferenceAge");
            RaisePropertyChanged("ReferenceInfo");
        }
        private void MeasurementAsymCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the file offers the choice and the box now differs from how the list
            // was loaded; the same file is then reloaded with or without correction.
            if (measurementImageList.ContainsCorrection != null && measurementImageList.ContainsCorrection != measurementAsymCheckBox.IsChecked)
            {
                ImageTools.FlimFileType type;
                if (measurementAsymCheckBox.IsChecked.Value)
                {
                    type = ImageTools.FlimFileType.CamWareWithCorrection;
                }
                else
                {
                    type = ImageTools.FlimFileType.CamWareWithoutCorrection;
                }
                LoadTIFFImages(MeasurementDir + "\\" + MeasurementFile, false, type);
            }
        }
        private void ReferenceAsymCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (referenceImageList.ContainsCorrection != null && referenceImageList.ContainsCorrection != referenceAsymCheckBox.IsChecked)
            {
                ImageTools.FlimFileType type;
                if (referenceAsymCheckBox.IsChecked.Value)
                {
                    type = ImageTools.FlimFileType.CamWareWithCorrection;
                }
                else
                {
                    type = ImageTools.FlimFileType.CamWareWithoutCorrection;
                }
                LoadTIFFImages(ReferenceDir + "\\" + ReferenceFile, true, type);
            }
        }
        private void ImageTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only single view reacts to selection; in multi view the checkboxes decide what is
            // shown.
            if (IsSingleview)
            {
                if (e.NewValue != null && ((TreeViewItem)e.NewValue).Tag != null)
                {
                    Image img = (Image)((TreeViewItem)e.NewValue).Tag;
                    if (currentDisplayControl == null)
                    {
                        // Falls back to the grid's first control when no control is current.
                        currentDisplayControl = imageGrid.FirstChild;
                    }
                    currentDisplayControl.Image = img;
                    currentDisplayControl.DrawScale();
                    currentDisplayControl.DrawHistogram();
                    RaisePropertyChanged("MinScale");
                    RaisePropertyChanged("MaxScale");
                    RaisePropertyChanged("ImageSettingsVisible");
                }
            }
        }
        private void ImageTreeViewItem_CheckBoxClick(object sender, RoutedEventArgs e)
        {
            UpdateImageDisplay();
        }
        /// <summary>
        /// Collects ticked images depth-first, so multi view shows them in tree order; image items
        /// always have a StackPanel header whose first child is the checkbox, as
        /// CreateItemFromImage builds them.
        /// </summary>
        private void AddCheckedItemsToList(TreeViewItem tvItem, ref List<Image> imageList)
        {
            if (tvItem.Tag is Image && ((StackPanel)tvItem.Header).Children[0] is CheckBox &&
                ((CheckBox)((StackPanel)tvItem.Header).Children[0]).IsChecked == true)
            {
                    imageList.Add(tvItem.Tag as Image);
            }
            foreach (TreeViewItem item in tvItem.Items)
            {
                AddCheckedItemsToList(item, ref imageList);
            }
        }
        /// <summary>
        /// New display control with the window's current cursor size, fit mode, title visibility
        /// and scroll position; its mouse-enter and scroll events are wired to this window.
        /// </summary>
        private ImageDisplayControl CreateDisplayControl(ImageTools.Image image, ImageOrientation orientation, double dVerticalOffset, double dHorizontalOffset)
        {
            ImageDisplayControl idc = new ImageDisplayControl(Brushes.Black);
            idc.ImageMouseEnter += new MouseEventHandler(Image_MouseEnter);
            idc.ScrollChanged += new ScrollChangedEventHandler(ImageScrollViewer_ScrollChanged);
            idc.CursorSize = CursorSize;
            idc.FitToWindow = FitToWindow;
            idc.ImageTitleVisible = IsMultiview;
            idc.Orientation = orientation;
            idc.VerticalOffset = dVerticalOffset;
            idc.HorizontalOffset = dHorizontalOffset;
            idc.Image = image;
            return idc;
        }
        private ImageSettingsControl CreateSettingsControl(ImageDisplayControl idc)
        {
            return new ImageSettingsControl(idc);
        }
        /// <summary>
        /// Adds a display control and its settings panel as a pair; the first control with a
        /// non-null image becomes current.
        /// </summary>
        private void AddImageToGrid(ImageTools.Image image, ImageOrientation orientation, double dVerticalOffset = 0, double dHorizontalOffset = 0)
        {
            ImageDisplayControl idc = CreateDisplayControl(image, orientation, dVerticalOffset, dHorizontalOffset);
            imageGrid.Add(idc);
            imageSettingsPanel.Children.Add(CreateSettingsControl(idc));
            if (currentDisplayControl == null && image != null)
            {
                currentDisplayControl = idc;
            }
            idc.DrawHistogram();
            idc.DrawScale();
            RaisePropertyChanged("ImageSettingsVisible");
        }
        /// <summary>
        /// Rebuilds the grid from scratch: in single view from the tree's selection, in multi view
        /// from every ticked image.
        /// </summary>
        private void UpdateImageDisplay()
        {
            if (imageGrid == null)
            {
                return;
            }

            double dVerticalOffset = 0;
            double dHorizontalOffset = 0;

            // The first control's scroll offsets are carried over, so a rebuild keeps the visible
            // region.
            if (imageGrid.Count > 0)
            {
                ImageDisplayControl c = imageGrid.FirstChild;
                dVerticalOffset = c.VerticalOffset;
                dHorizontalOffset = c.HorizontalOffset;
            }

            imageGrid.Clear();
            imageSettingsPanel.Children.Clear();
            // Reset so AddImageToGrid makes the first new control current.
            currentDisplayControl = null;

            if (IsSingleview)
            {
                if (imageGrid.Count == 1)
                {
                    return;
                }
                // With no image selected, single view still gets one empty control.
                Image img = null;
                var selectedItem = imageTreeView.SelectedItem;
                if (selectedItem != null && ((TreeViewItem)selectedItem).Tag is ImageTools.Image)
                {
                    img = ((TreeViewItem)selectedItem).Tag as ImageTools.Image;
                }
                AddImageToGrid(img, ViewOrientation, dVerticalOffset, dHorizontalOffset);
            }
            else if (IsMultiview)
            {
                List<ImageTools.Image> imageList = new List<ImageTools.Image>();
                foreach (TreeViewItem viewRootNode in imageTreeView.Items)
                {
                    AddCheckedItemsToList(viewRootNode, ref imageList);
                }
                foreach (ImageTools.Image image in imageList)
                {
                    AddImageToGrid(image, ViewOrientation, dVerticalOffset, dHorizontalOffset);
                }
            }
        }
        /// <summary>
        /// Ticks and shows every calculated image of the list, but only when the grid is empty, so
        /// the first non-empty list passed in wins.
        /// </summary>
        private void SelectImagesFromList(ImageList il)
        {
            if (imageGrid.Count > 0 || il == null || il.Count == 0)
                return;

            currentDisplayControl = null;

            foreach (Image image in il)
            {
                if (image.ImageType == ImageType.Calculated)
                {
                    image.IsSelected = true;
                    AddImageToGrid(image, ViewOrientation);
                }
            }
        }
        /// <summary>
        /// In multi view with nothing ticked, the first non-empty list is shown, in this order:
        /// live results, live data, data results, measurement, reference.
        /// </summary>
        private void SelectStandardImages()
        {
            if (IsSingleview)
                return;

            SelectImagesFromList(liveResultImageList);
            SelectImagesFromList(liveImageList);
            SelectImagesFromList(resultImageList);
            SelectImagesFromList(measurementImageList);
            SelectImagesFromList(referenceImageList);
        }
        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering makes a control current, so the histogram and scale settings follow the
            // mouse among several images.
            ImageDisplayControl idc = sender as ImageDisplayControl;
            if (currentDisplayControl != idc)
            {
                currentDisplayControl = idc;
                idc.DrawHistogram();
                idc.DrawScale();
                RaisePropertyChanged("MinScale");
                RaisePropertyChanged("MaxScale");
            }
        }
        private void ImageScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling one control moves the whole grid, keeping images aligned in multi view.
            imageGrid.VerticalOffset = e.VerticalOffset;
            imageGrid.HorizontalOffset = e.HorizontalOffset;
        }
        public static bool HasNonDecimalCharacter(string text)
        {
            // Matches any character other than a digit or a dot, so "12.5" passes and "-3" or
            // "1e3" are blocked; it checks characters only, not how many dots there are.
            Regex regex = new Regex("[^\\d.]");
            return regex.IsMatch(text);
        }
        private void TextBox_PreviewTextInput_PositiveDecimal(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops the typed text before it reaches the box.
            e.Handled = HasNonDecimalCharacter(e.Text);
        }
        public static bool HasNonFloatCharacter(string text)
        {
            // The same as HasNonDecimalCharacter, but 'e', 'E' and '-' are also allowed, so
            // exponent notation such as 5e-9 can be typed.
            Regex regex = new Regex("[^\\d.eE-]");
            return regex.IsMatch(text);
        }
        private void TextBox_PreviewTextInput_Float(object sender, TextCompositionEventArgs e)
        {
            e.Handled = HasNonFloatCharacter(e.Text);
        }
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return moves focus to the next control, which raises LostKeyboardFocus and commits
            // the text.
            if (e.Key == Key.Return)
            {
                (sender as System.Windows.Controls.TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Both Fluent and standard text boxes push their text into the bound property when
            // they lose focus.
            System.Windows.Data.BindingExpression bexpr = null;
            if(sender is Fluent.TextBox)
            {
                bexpr = (sender as Fluent.TextBox).GetBindingExpression(Fluent.TextBox.TextProperty);
            }
            else if(sender is System.Windows.Controls.TextBox)
            {
                bexpr = (sender as System.Windows.Controls.TextBox).GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
            }
            if (bexpr != null)
            {
                bexpr.UpdateSource();
            }
        }
        /// <summary>
        /// The data mask is the element-wise product of the reference and measurement masks, so a
        /// zero in either gives zero; it is applied to the data results, and with no result list it
        /// is not stored.
        /// </summary>
        private void UpdateDataNoiseMask()
        {
            OpenCvSharp.Mat referenceNoise = null;
            OpenCvSharp.Mat dataNoise = null;
            if (referenceImageList != null)
            {
                referenceNoise = referenceImageList.CreateNoiseMask(dNoiseLevelLower, dNoiseLevelUpper);
            }
            if (measurementImageList != null)
            {
                if(referenceNoise != null)
                {
                    dataNoise = (OpenCvSharp.Mat)referenceNoise.Mul(measurementImageList.CreateNoiseMask(dNoiseLevelLower, dNoiseLevelUpper), 1.0);
                }
                else
                {
                    dataNoise = measurementImageList.CreateNoiseMask(dNoiseLevelLower, dNoiseLevelUpper);
                }
            }
            if (resultImageList != null)
            {
                resultImageList.NoiseMask = dataNoise;
            }
        }
        /// <summary>
        /// The live mask reuses the reference list's stored NoiseMask instead of creating one, then
        /// combines it with a new mask of the recorded live list; preview lists are skipped.
        /// </summary>
        private void UpdateLiveNoiseMask()
        {
            OpenCvSharp.Mat referenceNoise = null;
            OpenCvSharp.Mat liveNoise = null;
            if (referenceImageList != null)
            {
                referenceNoise = referenceImageList.NoiseMask;
            }
            if (liveImageList != null && !liveImageList.IsPreviewImage)
            {
                if (referenceNoise != null)
                {
                    liveNoise = (OpenCvSharp.Mat)referenceNoise.Mul(liveImageList.CreateNoiseMask(dNoiseLevelLower, dNoiseLevelUpper), 1.0);
                }
                else
                {
                    liveNoise = liveImageList.CreateNoiseMask(dNoiseLevelLower, dNoiseLevelUpper);
                }
                // Live data and live results share the same mask object.
                liveImageList.NoiseMask = liveNoise;
                if (liveResultImageList != null)
                {
                    liveResultImageList.NoiseMask = liveNoise;
                }
            }
        }
        /*
         * Use this function to update noise mask when new live image is loaded.
         * This prevent redrawing of the current histogram.
         */
        private void UpdateLiveNoiseMaskOnly()
        {
            UpdateLiveNoiseMask();
            imageGrid.Redraw();
        }
        /// <summary>
        /// Full mask refresh after a threshold or result change; unlike UpdateLiveNoiseMaskOnly it
        /// also redraws the current histogram.
        /// </summary>
        private void UpdateNoiseMask()
        {
            UpdateDataNoiseMask();
            UpdateLiveNoiseMask();
            if (currentDisplayControl != null)
            {
                currentDisplayControl.DrawHistogram();
            }
            imageGrid.Redraw();
        }
        private void ExportResultsButton_Click(object sender, RoutedEventArgs e)
        {
            // The export dialog shows the tree built in PopulateTreeView and returns the chosen
            // images with their target file names.
            SaveResultsDialog srd = new SaveResultsDialog();
            srd.Owner = Application.Current.MainWindow;
            srd.saveTreeView.ItemsSource = saveTreeItems;

            // Start folder: the last result folder, else the measurement's folder, else the data
            // folder from the settings.
            if (string.IsNullOrEmpty(Properties.Settings.Default.ResultDir))
            {
                if (measurementImageList != null)
                {
                    srd.BaseDirectory = Path.GetDirectoryName(measurementImageList.FileName);
                }
                else
                {
                    srd.BaseDirectory = Properties.Settings.Default.DataDir + @"\";
                }
            }
            else
            {
                srd.BaseDirectory = Properties.Settings.Default.ResultDir;
            }
            // Output names are based on the measurement file name, or on the live list's name when
            // there is no measurement.
            if (measurementImageList != null)
            {
                srd.BaseFileName = Path.GetFileNameWithoutExtension(measurementImageList.FileName);
            }
            else if (liveImageList != null)
            {
                srd.BaseFileName = Path.GetFileNameWithoutExtension(liveImageList.FileName);
            }
            if (srd.ShowDialog() == true)
            {
                bool bSave;
                foreach (ImageInformation imgInfo in srd.SelectedImages)
                {
                    bSave = true;
                    // Unless overwriting is chosen, each existing file is asked about separately;
                    // a "No" skips only that file.
                    if (!srd.OverwriteFiles)
                    {
                        if (File.Exists(imgInfo.FileName))
                        {
                            bSave = (MessageBox.Show("The file\n" + Path.GetFileName(imgInfo.FileName) + "\nalready exists.\nOverwrite?",
                                "File exists", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                        }
                    }
                    if (bSave)
                        imgInfo.Image.SaveToFile(imgInfo.FileName);
                }
                // The folder is remembered only when the dialog was confirmed.
                Properties.Settings.Default.ResultDir = srd.BaseDirectory;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Finds the soonest expiry among the features valid for this PC or camera; below 30 days
        /// the licence tab is opened. With no valid feature the minimum stays at double.MaxValue
        /// and the tab stays as it is.
        /// </summary>
        private void CheckLicense()
        {
            DateTime now = DateTime.Now;
            double daysToExpire = double.MaxValue;
            foreach (LicenseFeature licenseFeature in licenseManager.LicenseList)
            {
                if ((licenseFeature.id == LicenseIDType.PC && licenseManager.IsValidPC(licenseFeature.serial)) ||
                    (licenseFeature.id == LicenseIDType.Camera && licenseManager.IsValidCamera(licenseFeature.serial)))
                {
                    double tmp = (licenseFeature.expires - now).TotalDays;
                    if (tmp < daysToExpire)
                    {
                        daysToExpire = tmp;
                    }
                }
            }
            if (daysToExpire < 30.0)
            {
                mainRibbon.SelectedTabItem = licenseTab;
            }
        }
        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            InfoDialog info = new InfoDialog();
            info.Owner = this;
            info.versionTextBlock.Text = sSoftwareVersion;
            info.ShowDialog();
        }
        /// <summary>
        /// Rebuilds the licence text: customer name, then one line per camera or PC feature with
        /// its expiry, coloured red once expired and yellow under 30 days.
        /// </summary>
        private void UpdateLicenseText()
        {
            DateTime now = DateTime.Now;
            bool bFound = false;
            licenseTextBlock.Inlines.Clear();
            licenseTextBlock.Inlines.Add(licenseManager.CustomerName + "\r\n");
            foreach (LicenseFeature licenseFeature in licenseManager.LicenseList)
            {
                // Features of other id types get no line.
                string s = "";
                if (licenseFeature.id == LicenseIDType.Camera)
                    s = "sysalio.flim (SN: " + licenseFeature.serial + ")";
                else if (licenseFeature.id == LicenseIDType.PC)
                {
                    if (licenseManager.IsValidPC(licenseFeature.serial))
                        s = "this PC";
                    else
                        s = "another PC";
                }
                if (s != "")
                {
                    double daysToExpire = (licenseFeature.expires - now).TotalDays;
                    s += ", ";
                    if (daysToExpire > 0)
                        s += "expires " + licenseFeature.expires.ToShortDateString();
                    else
                        s += "expired " + licenseFeature.expires.ToShortDateString();
                    s += "\r\n";
                    // The heading is written before the first listed feature; with none listed a
                    // "no licensed hardware" line ends the text.
                    if (!bFound)
                    {
                        licenseTextBlock.Inlines.Add("licensed hardware:\r\n");
                        bFound = true;
                    }
                    if (daysToExpire < 0)
                        licenseTextBlock.Inlines.Add(new System.Windows.Documents.Run(s) { Foreground = Brushes.Tomato });
                    else if (daysToExpire < 30)
                        licenseTextBlock.Inlines.Add(new System.Windows.Documents.Run(s) { Foreground = Brushes.Yellow });
                    else
                        licenseTextBlock.Inlines.Add(s);
                }
            }
            if (!bFound)
            {
                licenseTextBlock.Inlines.Add("no licensed hardware found!\r\n");
            }
        }
        /// <summary>
        /// Closes the camera and refreshes the bindings that read camera state.
        /// </summary>
        private void CloseCamera()
        {
            camera.Close();

            RaisePropertyChanged("SensorTemperature");
            RaisePropertyChanged("CameraTemperature");
            RaisePropertyChanged("CameraConnected");
            RaisePropertyChanged("CameraInfo");
        }
        /// <summary>
        /// Opens the first camera, applies the saved acquisition settings, and without a recording
        /// licence closes it again; otherwise it prepares preview info and refreshes every
        /// camera-bound property.
        /// </summary>
        private void UpdateCameras()
        {
            StatusMessage = "Looking for cameras...";

            if (camera.OpenFirstCamera())
            {
                // Settings go straight to the camera, bypassing the window's setters, so their
                // correction resets and settings saves don't run during startup.
                camera.MasterModulationFrequency = MasterFrequency.Value;
                camera.SourceSelect = Properties.Settings.Default.ModulationSourceSelect;
                camera.OutputWaveform = Properties.Settings.Default.ModulationOutputWaveform;
                camera.PhaseNumber = Properties.Settings.Default.PhaseNumber;
                camera.PhaseSymmetry = Properties.Settings.Default.PhaseSymmetry;
                camera.PhaseOrder = Properties.Settings.Default.PhaseOrder;
                camera.TapSelect = Properties.Settings.Default.TapSelect;
                camera.AsymCorrection = Properties.Settings.Default.AsymCorrection;
            }

            // Without the recording licence nothing after this runs, so previewFlimImageInfo stays
            // as it was and the camera properties aren't raised.
            if (!licenseManager.HasLicense(Licensing.LicenseType.ImageRecording))
            {
                CloseCamera();
                return;
            }

            // initialize preview flim image info
            previewFlimImageInfo = new uint[10];
            previewFlimImageInfo[3] = (uint)MasterFrequency.Value;
            previewFlimImageInfo[5] = 1;

            RaisePropertyChanged("CameraTabVisibility");
            RaisePropertyChanged("CameraConnected");
            RaisePropertyChanged("CameraInfo");

            RaisePropertyChanged("ExportResultsEnabled");
            RaisePropertyChanged("ExportResultsVisible");
            RaisePropertyChanged("ViewVisible");

            RaisePropertyChanged("SensorTemperature");
            RaisePropertyChanged("CameraTemperature");

            RaisePropertyChanged("ModulationSourceSelect");
            RaisePropertyChanged("ModulationOutputWaveform");
            RaisePropertyChanged("MasterFrequencyMantissa");
            RaisePropertyChanged("MasterFrequencyUnitFactor");
            RaisePropertyChanged("RelativePhase");
            RaisePropertyChanged("PhaseNumber");
            RaisePropertyChanged("PhaseSymmetry");
            RaisePropertyChanged("PhaseOrder");
            RaisePropertyChanged("TapSelect");
            RaisePropertyChanged("AsymCorrection");
            RaisePropertyChanged("PixelClockList");
            RaisePropertyChanged("PixelClock");
            RaisePropertyChanged("SequenceImageCount");

            UpdateLicenseText();

            StatusMessage = "Ready.";
        }
        private void OpenCameraButton_Click(object sender, RoutedEventArgs e)
        {
            // Wait cursor while searching; the previous override is restored afterwards.
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateCameras();
            Mouse.OverrideCursor = cursor;
        }
        private void ReadLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            openFileDialog.DefaultExt = "xml";
            openFileDialog.Filter = "License files|*.xml";
            openFileDialog.FileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + @"\";
            openFileDialog.Title = "Import License File";
            if (openFileDialog.ShowDialog() == true)
            {
                Cursor cursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                StatusMessage = "Loading license file...";
                // On failure the stored licence string is left unchanged and only the error is
                // shown.
                bool bSuccess = licenseManager.LoadLicenseFile(openFileDialog.FileName);
                if (!bSuccess)
                {
                    StatusMessage = "Ready.";
                    Mouse.OverrideCursor = cursor;
                    MessageBox.Show("Invalid license file!", "Import License File", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The raw file text is stored, and the constructor loads it again on the next
                // start.
                Properties.Settings.Default["LicenseString"] = File.ReadAllText(openFileDialog.FileName);
                Properties.Settings.Default.Save();

                // Live data is dropped and the camera closed, then cameras are searched again
                // under the new licence, so the visible features match it.
                RemoveLiveImage();
                CloseCamera();
                RaisePropertyChanged("CameraTabVisibility");
                RaisePropertyChanged("ExportResultsEnabled");
                RaisePropertyChanged("ExportResultsVisible");
                RaisePropertyChanged("ViewVisible");
                UpdateCameras();
                UpdateLicenseText();
                RaisePropertyChanged("ImageSettingsVisible");
                StatusMessage = "Ready.";
                Mouse.OverrideCursor = cursor;
                MessageBox.Show("The license has been successfully imported!", "Import License File", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private void RequestLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            StatusMessage = "Creating license request...";
            bool ok;
            DateTime dateTime = LicenseManager.GetNetworkTime(out ok);
            // Requested features start on the first day of the month four months ahead of the
            // network date; a date in month M gives the first of month M+4.
            DateTime expireDate = dateTime.Date.AddMonths(4);

            RequestLicenseDialog dialog = new RequestLicenseDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.SoftwareVersion = sSoftwareVersion;

            bool bFound = false;
            // Without any licence, a single PC feature for this machine's fingerprint is requested
            // with an empty customer name.
            if (licenseManager.LicenseList.Count == 0)
            {
                System.DateTime begin = new System.DateTime(expireDate.Year, expireDate.Month, 1);
                
                LicenseFeature licenseFeature = new LicenseFeature("Look@FLIM", "1", LicenseType.ImageReferenceProcessing, LicenseIDType.PC,
                    MachineFingerPrint.Value(), begin);
                
                dialog.LicenseText = licenseManager.CreateLicense("", licenseFeature, Properties.Resources.PrivateKeyClient);
            }
            else
            {
                List<LicenseFeature> licenseList = new List<LicenseFeature>();
                // Existing features are copied unchanged, noting whether one is already a PC
                // feature for this machine; if none is, one is added.
                foreach (LicenseFeature licenseFeature in licenseManager.LicenseList)
                {
                    if (licenseFeature.id == LicenseIDType.PC)
                    {
                        bFound |= (licenseFeature.serial == MachineFingerPrint.Value());
                    }
                    licenseList.Add(new LicenseFeature(licenseFeature.software, licenseFeature.version, licenseFeature.type,
                        licenseFeature.id, licenseFeature.serial, licenseFeature.expires));
                }
                if (!bFound)
                {
                    System.DateTime begin = new System.DateTime(expireDate.Year, expireDate.Month, 1);
                    licenseList.Add(new LicenseFeature("Look@FLIM", "1", LicenseType.ImageReferenceProcessing, LicenseIDType.PC,
                        MachineFingerPrint.Value(), begin));
                }
                dialog.LicenseText = licenseManager.CreateLicense(licenseManager.CustomerName, licenseList, Properties.Resources.PrivateKeyClient);
            }
            StatusMessage = "Ready.";
            Mouse.OverrideCursor = cursor;
            dialog.ShowDialog();
        }
        private void TakeImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking preview runs its Unchecked handler, which stops live view and restores
            // the camera's image info; recording stays disabled until LiveImageListChanged enables
            // it again.
            previewImageButton.IsChecked = false;
            recordSequenceButton.IsEnabled = false;
            cameraThreads.StartSingleSequence(ExposureTime, RecordingOrientation);
        }
        /// <summary>
        /// Saves the current live list to a TIFF chosen by the user and turns it into the reference
        /// (bRef true) or the measurement; it returns false if the dialog was cancelled.
        /// </summary>
        private bool SaveSequence(bool bRef)
        {
            VistaSaveFileDialog saveFileDialog = new VistaSaveFileDialog();
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.DefaultExt = "tif";
            saveFileDialog.Filter = "TIFF images|*.tif";
            if (string.IsNullOrEmpty(MeasurementDir))
            {
                saveFileDialog.FileName = Properties.Settings.Default.DataDir + @"\";
            }
            else
            {
                saveFileDialog.FileName = MeasurementDir + @"\";
            }
            if (saveFileDialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                Cursor cursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                StatusMessage = "Saving data...";
                // A saved reference carries the current lifetime, and fvFmod takes the live list's
                // modulation frequency, so the results use the frequency it was recorded with.
                if (bRef)
                {
                    liveImageList.TauRef = fvTauRef.Value;
                    fvFmod.Value = liveImageList.ModulationFrequency.Value;
                }
                liveImageList.SaveToFile(saveFileDialog.FileName);
                if (bRef)
                {
                    // The list is assigned before the file name, because the ReferenceFile setter
                    // reads it.
                    referenceImageList = liveImageList;
                    ReferenceFile = Path.GetFileName(saveFileDialog.FileName);
                    ReferenceDir = Path.GetDirectoryName(saveFileDialog.FileName);
                }
                else
                {
                    measurementImageList = liveImageList;
                    // A measurement keeps the already computed live results as its data results.
                    resultImageList = liveResultImageList;
                    MeasurementFile = Path.GetFileName(saveFileDialog.FileName);
                    MeasurementDir = Path.GetDirectoryName(saveFileDialog.FileName);
                }
                // Scaling is merged before both live fields are cleared, so the next recording
                // starts with the same limits.
                liveScalingList.Merge(liveImageList.ScalingInfo);
                liveResultScalingList.Merge(liveResultImageList);
                liveImageList = null;
                liveResultImageList = null;

                RaisePropertyChanged("LiveImageAvailable");
                RaisePropertyChanged("LiveDataImageAvailable");

                // A new reference changes every result, so everything is recomputed; for a
                // measurement the tree only needs rebuilding.
                if (bRef)
                {
                    UpdateResults();
                }
                PopulateTreeView();
                StatusMessage = "Ready.";
                Mouse.OverrideCursor = cursor;

                return true;
            }
            else
            {
                return false;
            }
        }
        private void SaveSequenceDataButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSequence(false);
        }
        private void SaveSequenceReferenceButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSequence(true);
        }
        private void PreviewImageButton_Checked(object sender, RoutedEventArgs e)
        {
            // Preview swaps in the preview info and keeps the current one for later; if live view
            // fails to start the button is unchecked again.
            lastFlimImageInfo = camera.FlimImageInfo;
            camera.FlimImageInfo = previewFlimImageInfo;
            bool bLiveViewStarted = cameraThreads.StartLiveView(ExposureTime, RecordingOrientation);
            if (!bLiveViewStarted)
            {
                previewImageButton.IsChecked = false;
            }
        }
        private void PreviewImageButton_Unchecked(object sender, RoutedEventArgs e)
        {
            cameraThreads.StopLiveView();
            // The saved info is restored only when preview had stored one.
            if(lastFlimImageInfo != null)
            {
                camera.FlimImageInfo = lastFlimImageInfo;
            }
        }
        private void ViewModeRadioButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // IsMultiview has no notification of its own, so it is raised here before the grid is
            // rebuilt and standard images are picked.
            RaisePropertyChanged("IsMultiview");
            UpdateImageDisplay();
            SelectStandardImages();
        }
        private void ZoomRadioButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (imageGrid == null)
                return;
            // The imageGrid null check covers calls that come before the grid exists.
            imageGrid.FitToWindow = FitToWindow;
        }
        private void MainRibbonWindow_ContentRendered(object sender, EventArgs e)
        {
            if (bStartupInitialised == false)
            {
                bStartupInitialised = true;
                CheckLicense();
            }
        }
        private void RemoveLiveImage()
        {
            // Drops live data and live results and rebuilds the tree.
            liveImageList = null;
            liveResultImageList = null;

            RaisePropertyChanged("LiveImageAvailable");
            RaisePropertyChanged("LiveDataImageAvailable");

            PopulateTreeView();
        }
        private void RemoveLiveImageButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveLiveImage();
        }
        private void MainRibbonWindow_Closing(object sender, CancelEventArgs e)
        {
            // Only recorded live data triggers the question: "Yes" saves and cancels closing if
            // the save dialog was cancelled, "Cancel" keeps the window, and "No" closes without
            // saving.
            if (liveImageList != null && !liveImageList.IsPreviewImage)
            {
                MessageBoxResult res = MessageBox.Show("Found unsaved live data.\r\nDo you want to save live data?",
                    "Unsaved Live Data", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    e.Cancel = !SaveSequence(false);
                }
                else if (res == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }
        private void ViewOrientationButton_Checked(object sender, RoutedEventArgs e)
        {
            // The rebuild applies the new ViewOrientation to every new display control.
            RaisePropertyChanged("ViewOrientation");
            UpdateImageDisplay();
        }
    }
}
