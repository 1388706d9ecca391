/*
 * Wraps a PCO FLIM camera behind the PCOSDK calls: it opens the first matching camera, exposes its
 * FLIM modulation and phase settings as nullable properties, and runs a two-buffer image
 * acquisition. After OpenFirstCamera succeeds, the usual order is PrepareCamera, StartRecording,
 * then for each buffer index WaitForImageTransferred followed by GetImage or GetImageBuffer, and
 * finally StopCamera and FreeBuffer. The FLIM getters refresh shared cached fields that the
 * setters, SequenceImageCount and ImageIndexToPhaseInfo rely on. A five-second timer polls health
 * and temperatures and reports changes through PropertyChanged, and CheckResult records failing
 * SDK codes in LastErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

using PCOSDK;
using static PCOSDK.PCOCamera;
using System.ComponentModel;
using System.Windows;
using System.Timers;

namespace Camera
{
    public class CameraControl : INotifyPropertyChanged
    {
        /// <summary>
        /// Both the buffer arrays and the wait handles are sized from this count, and each index
        /// selects one buffer plus its event.
        /// </summary>
        private const ushort NUM_IMAGE_BUFFERS = 2;

        PCOCamera pcoCamera = new PCOCamera();

        /// <summary>
        /// Zero means no camera is open; IsOpen tests it, and Close clears it only when the SDK
        /// close call succeeds.
        /// </summary>
        IntPtr m_hCamera = IntPtr.Zero;
        /// <summary>
        /// Buffer addresses filled in by PCO_AllocateBuffer, read by GetImage and GetImageBuffer
        /// and cleared by FreeBuffer.
        /// </summary>
        IntPtr[] m_pBuffer = null;
        /// <summary>
        /// Full image size read back from PCO_GetSizes in PrepareCamera, used for buffer sizes and
        /// the copies.
        /// </summary>
        ushort m_usSizeX = 0;
        ushort m_usSizeY = 0;
        /// <summary>
        /// SDK buffer numbers per index; -1 marks an index with no allocated buffer, which lets
        /// PCO_AllocateBuffer assign a new one.
        /// </summary>
        short[] m_sBufferNr = null;
        /// <summary>
        /// Kept in milliseconds so that WaitForImageTransferred can derive its timeout from it.
        /// </summary>
        UInt32 m_uiExposureTime;

        /// <summary>
        /// Manual-reset events handed to the SDK for each buffer; they stay signalled until
        /// GetImage or GetImageBuffer resets them.
        /// </summary>
        EventWaitHandle[] m_ImageReadyEvent = null;

        uint uiMaxSampleValue = 0;
        public uint MaxSampleValue { get { return uiMaxSampleValue; } }
        uint uiSampleBitCount = 0;
        public uint SampleBitCount { get { return uiSampleBitCount; } }

        /// <summary>
        /// The getters below read plain backing fields, and changes are announced through
        /// PropertyChanged rather than through these registrations.
        /// </summary>
        public static readonly DependencyProperty LastErrorCodeProperty = DependencyProperty.Register("LastErrorCode", typeof(int), typeof(CameraControl));
        int nLastErrorCode = 0;
        public int LastErrorCode
        {
            get { return nLastErrorCode; }
        }
        public static readonly DependencyProperty SensorTemperatureProperty = DependencyProperty.Register("SensorTemperature", typeof(float), typeof(CameraControl));
        float fSensorTemperature = 0;
        public float SensorTemperature
        {
            get { return fSensorTemperature; }
        }

        public static readonly DependencyProperty SensorTemperatureSetpointProperty = DependencyProperty.Register("SensorTemperatureSetpoint", typeof(short), typeof(CameraControl));
        short sSensorTemperatureSetpoint = 0;
        public short SensorTemperatureSetpoint
        {
            get { return sSensorTemperatureSetpoint; }
        }

        public static readonly DependencyProperty CameraTemperatureProperty = DependencyProperty.Register("CameraTemperature", typeof(short), typeof(CameraControl));
        short sCameraTemperature = 0;
        public short CameraTemperature
        {
            get { return sCameraTemperature; }
        }

        public static readonly DependencyProperty HealthWarningProperty = DependencyProperty.Register("HealthWarning", typeof(short), typeof(CameraControl));
        uint uiHealthWarning = 0;
        public uint HealthWarning
        {
            get { return uiHealthWarning; }
        }
        public static readonly DependencyProperty HealthErrorProperty = DependencyProperty.Register("HealthError", typeof(short), typeof(CameraControl));
        uint uiHealthError = 0;
        public uint HealthError
        {
            get { return uiHealthError; }
        }
        public static readonly DependencyProperty HealthStatusProperty = DependencyProperty.Register("HealthStatus", typeof(short), typeof(CameraControl));
        uint uiHealthStatus = 0;
        public uint HealthStatus
        {
            get { return uiHealthStatus; }
        }

        StringBuilder sbVersionInfo = null;
        public StringBuilder FirmwareVersions
        {
            get { return sbVersionInfo; }
        }

        /// <summary>
        /// Filled at open with the non-zero entries of the camera description's pixel rate list.
        /// </summary>
        List<uint> validPixelClockList = new List<uint>();
        public List<uint> ValidPixelClocks { get { return validPixelClockList; } }
        uint uiPixelClock = 0;
        public uint? PixelClock
        {
            // Each read asks the camera again and refreshes the cached value; null means the SDK
            // call failed.
            get { if (PCO_GetPixelRate(m_hCamera, out uiPixelClock) == 0) return uiPixelClock; else return null; }
            set
            {
                if (value == null)
                    return;
                if (PCO_SetPixelRate(m_hCamera, value.Value) == 0)
                {
                    uiPixelClock = value.Value;
                }
            }
        }
        ushort usSourceSelect = 0;
        public ushort? SourceSelect
        {
            // Reading this property or OutputWaveform refreshes both cached modulation fields
            // together.
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimModulationParameter(m_hCamera, out usSourceSelect, out usOutputWaveform, out m[0], out m[1]) == 0)
                    return usSourceSelect;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // The setter passes the cached waveform so only the source changes; the result is
                // stored in LastErrorCode directly, without a change notification.
                nLastErrorCode = PCO_SetFlimModulationParameter(m_hCamera, value.Value, usOutputWaveform, 0, 0);
                if (nLastErrorCode == 0)
                {
                    usSourceSelect = value.Value;
                }
            }
        }
        ushort usOutputWaveform = 0;
        public ushort? OutputWaveform
        {
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimModulationParameter(m_hCamera, out usSourceSelect, out usOutputWaveform, out m[0], out m[1]) == 0)
                    return usOutputWaveform;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // Uses the cached source value, so reading SourceSelect first keeps the camera's
                // current source.
                if (PCO_SetFlimModulationParameter(m_hCamera, usSourceSelect, value.Value, 0, 0) == 0)
                {
                    usOutputWaveform = value.Value;
                }
            }
        }
        private const uint DEFAULT_FREQUENCY = 100000;
        public double? MasterModulationFrequency
        {
            get
            {
                uint uiFrequency;
                if (PCO_GetFlimMasterModulationFrequency(m_hCamera, out uiFrequency) == 0)
                {
                    // A reported frequency of zero is replaced by writing DEFAULT_FREQUENCY
                    // (100000) through the setter, and that value is returned instead.
                    if (uiFrequency == 0)
                    {
                        MasterModulationFrequency = DEFAULT_FREQUENCY;
                        uiFrequency = DEFAULT_FREQUENCY;
                    }
                    return uiFrequency;
                }
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // The cast truncates, so 12345.9 is sent as 12345.
                uint uiFrequency = (uint)value.Value;
                PCO_SetFlimMasterModulationFrequency(m_hCamera, uiFrequency);
            }
        }
        public float? RelativePhase
        {
            get
            {
                uint uiRelativePhase;
                if (PCO_GetFlimRelativePhase(m_hCamera, out uiRelativePhase) == 0)
                {
                    // The camera reports the phase in thousandths, so a raw 12500 becomes 12.5.
                    return (float)uiRelativePhase / 1000.0f;
                }
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // Scaled up by 1000 and truncated, so 12.5 is sent as 12500; failures go to
                // LastErrorCode through CheckResult.
                uint uiRelativePhase = (uint)(value.Value * 1000);
                CheckResult(PCO_SetFlimRelativePhase(m_hCamera, uiRelativePhase));
            }
        }
        ushort usPhaseNumber = 0;
        public ushort? PhaseNumber
        {
            // Each of the four phase getters reads the whole phase sequence group, refreshing all
            // four cached fields at once.
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimPhaseSequenceParameter(m_hCamera, out usPhaseNumber, out usPhaseSymmetry, out usPhaseOrder, out usTapSelect, out m[0], out m[1]) == 0)
                    return usPhaseNumber;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // Each phase setter writes the whole group, so the other three values come from
                // the cache; read them first if they may have changed on the camera.
                if (PCO_SetFlimPhaseSequenceParameter(m_hCamera, value.Value, usPhaseSymmetry, usPhaseOrder, usTapSelect, 0, 0) == 0)
                {
                    usPhaseNumber = value.Value;
                }
            }
        }
        ushort usPhaseSymmetry = 0;
        public ushort? PhaseSymmetry
        {
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimPhaseSequenceParameter(m_hCamera, out usPhaseNumber, out usPhaseSymmetry, out usPhaseOrder, out usTapSelect, out m[0], out m[1]) == 0)
                    return usPhaseSymmetry;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                if (PCO_SetFlimPhaseSequenceParameter(m_hCamera, usPhaseNumber, value.Value, usPhaseOrder, usTapSelect, 0, 0) == 0)
                {
                    usPhaseSymmetry = value.Value;
                }
            }
        }
        ushort usPhaseOrder = 0;
        public ushort? PhaseOrder
        {
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimPhaseSequenceParameter(m_hCamera, out usPhaseNumber, out usPhaseSymmetry, out usPhaseOrder, out usTapSelect, out m[0], out m[1]) == 0)
                    return usPhaseOrder;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                if (PCO_SetFlimPhaseSequenceParameter(m_hCamera, usPhaseNumber, usPhaseSymmetry, value.Value, usTapSelect, 0, 0) == 0)
                {
                    usPhaseOrder = value.Value;
                }
            }
        }
        ushort usTapSelect = 0;
        public ushort? TapSelect
        {
            get
            {
                ushort[] m = new ushort[2];
                if (PCO_GetFlimPhaseSequenceParameter(m_hCamera, out usPhaseNumber, out usPhaseSymmetry, out usPhaseOrder, out usTapSelect, out m[0], out m[1]) == 0)
                    return usTapSelect;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                if (PCO_SetFlimPhaseSequenceParameter(m_hCamera, usPhaseNumber, usPhaseSymmetry, usPhaseOrder, value.Value, 0, 0) == 0)
                {
                    usTapSelect = value.Value;
                }
            }
        }
        ushort usAsymCorrection = 0;
        public ushort? AsymCorrection
        {
            get
            {
                // The getter keeps only the first entry of the processing flow; the others and the
                // weights are discarded.
                ushort[] usProcessingFlow = new ushort[6];
                ushort[] uuWeighting = new ushort[4];
                if (PCO_GetFlimImageProcessingFlow(m_hCamera,
                    out usProcessingFlow[0], out usProcessingFlow[1], out usProcessingFlow[2], out usProcessingFlow[3], out usProcessingFlow[4], out usProcessingFlow[5],
                    out uuWeighting[0], out uuWeighting[1], out uuWeighting[2], out uuWeighting[3]) == 0)
                {
                    usAsymCorrection = usProcessingFlow[0];
                    return usAsymCorrection;
                }
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // Writes the first flow entry from the value and fixes the rest: four zeros, a 1
                // in the sixth place, and zero weights.
                if (PCO_SetFlimImageProcessingFlow(m_hCamera,
                    value.Value, 0, 0, 0, 0, 1,
                    0, 0, 0, 0) == 0)
                {
                    usAsymCorrection = value.Value;
                }
            }
        }
        /// <summary>
        /// Uses only the cached fields, so the phase and AsymCorrection getters must have been read
        /// or set first. Example: phase number 2 gives 4, symmetry 1 doubles it to 8, tap select 1
        /// halves it to 4, and asymmetry correction 1 halves it to 2. Phase number 0 starts from 2.
        /// </summary>
        public ushort SequenceImageCount
        {
            get
            {
                ushort usImageCount;
                if (usPhaseNumber == 0)
                    usImageCount = 2;
                else
                {
                    usImageCount = (ushort)Math.Pow(2d, usPhaseNumber);
                    if (usPhaseSymmetry == 1)
                        usImageCount *= 2;
                }
                if ((usTapSelect == 1) || (usTapSelect == 2))
                    usImageCount /= 2;
                if (usAsymCorrection == 1)
                    usImageCount /= 2;
                return usImageCount;
            }
        }
        public uint SerialNumber
        {
            get
            {
                // Overwrites the camera type struct filled during open; returns 0 if the call
                // fails.
                if (PCO_GetCameraType(m_hCamera, ref pcoCamera.strCamType) == 0)
                    return pcoCamera.strCamType.dwSerialNumber;
                return 0;
            }
        }
        /// <summary>
        /// Layout: 0 serial, 1 bit count, 2 pixel rate, 3 modulation frequency, 4 raw relative
        /// phase in thousandths, 5 to 8 phase number, symmetry, order and tap select, 9 asymmetry
        /// correction.
        /// </summary>
        public uint[] FlimImageInfo
        {
            get
            {
                uint[] val = new uint[10];
                ushort[] val16 = new ushort[6];
                val[0] = this.SerialNumber;
                val[1] = this.SampleBitCount;
                PCO_GetPixelRate(m_hCamera, out val[2]);
                PCO_GetFlimMasterModulationFrequency(m_hCamera, out val[3]);
                PCO_GetFlimRelativePhase(m_hCamera, out val[4]);
                PCO_GetFlimPhaseSequenceParameter(m_hCamera, out val16[0], out val16[1], out val16[2], out val16[3], out val16[4], out val16[5]);
                val[5] = val16[0];
                val[6] = val16[1];
                val[7] = val16[2];
                val[8] = val16[3];
                val[9] = this.AsymCorrection ?? 0;
                return val;
            }
            set
            {
                // The setter ignores slots 0 and 1, and it writes the phase slots into the cache
                // before sending them as one group.
                PCO_SetPixelRate(m_hCamera, value[2]);
                PCO_SetFlimMasterModulationFrequency(m_hCamera, value[3]);
                PCO_SetFlimRelativePhase(m_hCamera, value[4]);
                usPhaseNumber = (ushort)value[5];
                usPhaseSymmetry = (ushort)value[6];
                usPhaseOrder = (ushort)value[7];
                usTapSelect = (ushort)value[8];
                PCO_SetFlimPhaseSequenceParameter(m_hCamera, usPhaseNumber, usPhaseSymmetry, usPhaseOrder, usTapSelect, 0, 0);
                // Goes through the property setter, so the fixed processing-flow values are
                // written as well.
                AsymCorrection = (ushort)value[9];
            }
        }
        string sCameraModel = "";
        public string Model { get { return sCameraModel; } }

        string sCameraInterface = "";
        public string Interface { get { return sCameraInterface; } }

        private void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public CameraControl()
        {
            // All buffers start unallocated, with numbers set to -1, and every event starts
            // unsignalled.
            m_pBuffer = new IntPtr[NUM_IMAGE_BUFFERS];
            m_sBufferNr = new short[NUM_IMAGE_BUFFERS];
            m_ImageReadyEvent = new EventWaitHandle[NUM_IMAGE_BUFFERS];

            for (int i = 0; i < NUM_IMAGE_BUFFERS; i++)
            {
                m_pBuffer[i] = IntPtr.Zero;
                m_sBufferNr[i] = -1;
                m_ImageReadyEvent[i] = new EventWaitHandle(false, EventResetMode.ManualReset);
            }

            // Polls health every 5000 ms and repeats; it starts only after a successful open and
            // stops in Close.
            timer = new System.Timers.Timer(5000);
            timer.AutoReset = true;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }
        ~CameraControl()
        {
            Close();
        }

        private void UpdateHealthStatus()
        {
            // Index 0 first takes the setpoint, then the sensor temperature; indexes 1 and 2 take
            // the camera and the third reading.
            short[] sTemperature = new short[3];
            uint uiWarnings, uiErrors, uiStatus;
            // If the health call fails, the code is recorded and no temperatures are read on this
            // pass.
            if (CheckResult(PCO_GetCameraHealthStatus(m_hCamera, out uiWarnings, out uiErrors, out uiStatus)))
            {
                // Each value raises PropertyChanged only when it differs from the cached one.
                // Because the timer calls this, the event may be raised on a thread-pool thread.
                if (uiWarnings != uiHealthWarning)
                {
                    uiHealthWarning = uiWarnings;
                    RaisePropertyChanged("HealthWarning");
                }
                if (uiErrors != uiHealthError)
                {
                    uiHealthError = uiErrors;
                    RaisePropertyChanged("HealthError");
                }
                if (uiStatus != uiHealthStatus)
                {
                    uiHealthStatus = uiStatus;
                    RaisePropertyChanged("HealthStatus");
                }
            }
            else
                return;

            if (PCO_GetCoolingSetpointTemperature(m_hCamera, out sTemperature[0]) == 0)
            {
                if (sSensorTemperatureSetpoint != sTemperature[0])
                {
                    sSensorTemperatureSetpoint = sTemperature[0];
                    RaisePropertyChanged("SensorTemperatureSetpoint");
                }
            }
            if (PCO_GetTemperature(m_hCamera, out sTemperature[0], out sTemperature[1], out sTemperature[2]) == 0)
            {
                // The sensor reading is in tenths of a degree, so a raw 125 gives 12.5.
                if (fSensorTemperature != ((float)sTemperature[0] / 10))
                {
                    fSensorTemperature = (float)sTemperature[0] / 10;
                    RaisePropertyChanged("SensorTemperature");
                }
                if (sCameraTemperature != sTemperature[1])
                {
                    sCameraTemperature = sTemperature[1];
                    RaisePropertyChanged("CameraTemperature");
                }
            }
        }
        System.Timers.Timer timer;
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            UpdateHealthStatus();
        }
        public bool IsOpen
        {
            get
            {
                return (m_hCamera != IntPtr.Zero);
            }
        }
        public bool OpenFirstCamera()
        {
            string sName;
            return OpenFirstCamera(out sName);
        }
        public bool OpenFirstCamera(out string sName)
        {
            int nResult = 0;
            var open = new PCO_OpenStruct();
            var builder = new StringBuilder(40);

            // Any camera already open is closed, and its timer is stopped, before the library is
            // reset.
            Close();
            PCO_ResetLib();

            sName = "";
            sbVersionInfo = null;

            // Every interface type is scanned in turn, starting with the first.
            Array interfaces = Enum.GetValues(typeof(Interface_Types));
            int nInterface = 0;
            // wSize tells the SDK the size of the struct being passed in.
            open.wSize = (ushort)Marshal.SizeOf(open);
            open.wCameraNumber = 0;

            // A camera of another type is closed and the loop opens again. An interface that
            // opens no camera hands the scan on to the next one. The loop ends once a name is
            // built, the last interface opens no camera, or any other SDK call returns non-zero.
            while ((nResult == 0) && (sName == ""))
            {
                Close();

                // open camera 
                open.wInterfaceType = (ushort)(Interface_Types)interfaces.GetValue(nInterface);
                nResult = PCO_OpenCameraEx(ref m_hCamera, ref open);
                // A failure is cleared and moves on while interfaces remain; on the last interface
                // nResult stays non-zero and the loop stops.
                if ((nResult != 0) && (++nInterface < interfaces.Length))
                {
                    nResult = 0;
                }
                else if (nResult == 0)
                {
                    nResult = PCO_GetCameraType(m_hCamera, ref pcoCamera.strCamType);
                    if ((nResult == 0) && (pcoCamera.strCamType.wCamType == (ushort)CamType.CAMERATYPE_PCO_FLIM))
                    {
                        nResult = PCO_GetCameraName(m_hCamera, builder, (ushort)builder.Capacity);
                        // Error codes are OR-ed together, so nResult shows only whether any call
                        // failed, not which one.
                        nResult |= PCO_GetGeneral(m_hCamera, ref pcoCamera.strGeneral);
                        nResult |= PCO_GetCameraDescription(m_hCamera, ref pcoCamera.strDescription);
                        nResult |= PCO_GetTimingStruct(m_hCamera, ref pcoCamera.strTiming);
                        nResult |= PCO_GetRecordingStruct(m_hCamera, ref pcoCamera.strRecording);
                        nResult |= PCO_GetSensorStruct(m_hCamera, ref pcoCamera.strSensor);

                        if (nResult == 0)
                        {
                            // Recording is switched off right after opening.
                            PCO_SetRecordingState(m_hCamera, 0);

                            sCameraModel = builder.ToString();
                            string sSerial = pcoCamera.strCamType.dwSerialNumber.ToString();

                            uiSampleBitCount = pcoCamera.strDescription.wDynResDESC;
                            // Largest sample value for the reported bit depth, so 14 bits gives (1
                            // << 14) - 1 = 16383.
                            uiMaxSampleValue = (uint)((1 << pcoCamera.strDescription.wDynResDESC) - 1);

                            validPixelClockList.Clear();
                            foreach (UInt32 pixelRate in pcoCamera.strDescription.dwPixelRateDESC)
                            {
                                if (pixelRate != 0)
                                    validPixelClockList.Add(pixelRate);
                            }
                            switch (pcoCamera.strCamType.wInterfaceType)
                            {
                                case (ushort)Interface_Types.INTERFACE_FIREWIRE:
                                    sCameraInterface = "Firewire";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_CAMERALINK:
                                    sCameraInterface = "Cameralink";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_CAMERALINKHS:
                                    sCameraInterface = "Cameralink HS";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_USB:
                                    sCameraInterface = "USB 2.0";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_SERIAL:
                                    sCameraInterface = "serial";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_GIGE:
                                    sCameraInterface = "GigE";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_USB3:
                                    sCameraInterface = "USB 3.0";
                                    break;
                                case (ushort)Interface_Types.INTERFACE_COAXPRESS:
                                    sCameraInterface = "CoaXPress";
                                    break;
                                default:
                                    sCameraInterface = "unknown";
                                    break;
                            }
                            // For example, a model name, the interface text and serial 1234 give
                            // "model @ USB 3.0 (1234)"; a non-empty name ends the loop.
                            sName = sCameraModel + " @ " + sCameraInterface + " (" + sSerial + ")";

                            sbVersionInfo = new StringBuilder();
                            for (int i = 0; i < pcoCamera.strGeneral.strCamType.strHardwareVersion.BoardNum; i++)
                            {
                                var hw = pcoCamera.strGeneral.strCamType.strHardwareVersion.Board[i];
                                // Each board becomes a line such as "name v3.05", with the
                                // revision padded to two digits.
                                sbVersionInfo.AppendLine(string.Format("{0} v{1}.{2:D2}", hw.szName, hw.wBatchNo, hw.wRevision));
                            }
                            for (int i = 0; i < pcoCamera.strGeneral.strCamType.strFirmwareVersion.DeviceNum; i++)
                            {
                                var f = pcoCamera.strGeneral.strCamType.strFirmwareVersion.Device[i];
                                sbVersionInfo.AppendLine(string.Format("{0} v{1}.{2:D2}", f.szName, f.bMajorRev, f.bMinorRev));

                            }

                            // Health values are read once right away, so they are filled before
                            // the first timer tick.
                            UpdateHealthStatus();
                            timer.Start();
                        }
                        else
                        {
                            Close();
                        }
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            return (sName != "");
        }
        public void Close()
        {
            timer.Stop();
            if (m_hCamera != IntPtr.Zero)
            {
                // If the close call fails the handle is kept, so IsOpen still reports true.
                int nResult = PCO_CloseCamera(m_hCamera);
                if (nResult == 0)
                {
                    m_hCamera = IntPtr.Zero;
                }
            }

            // Only the model and sample values are reset; the interface text, version info and
            // pixel clock list keep their last values.
            sCameraModel = "";
            uiMaxSampleValue = 0;
            uiSampleBitCount = 0;
        }
        private bool CheckResult(int nErrorCode)
        {
            // A failing code is stored and announced; callers that ignore the returned bool still
            // see it in LastErrorCode.
            if (nErrorCode != 0)
            {
                nLastErrorCode = nErrorCode;
                RaisePropertyChanged("LastErrorCode");
                return false;
            }
            return true;
        }
        public string GetErrorText(int nErrorCode)
        {
            return pcoCamera.GetErrorText(nErrorCode);
        }
        public void PrepareCamera(uint uiExposureTime, bool bAutoTrigger = true)
        {
            m_uiExposureTime = uiExposureTime;
            IntPtr hEvent;

            ushort wRecState;
            // Recording is switched off if it is running before any setting is written.
            CheckResult(PCO_GetRecordingState(m_hCamera, out wRecState));
            if (wRecState != 0)
            {
                CheckResult(PCO_SetRecordingState(m_hCamera, 0));
            }

            // Delay 0 and the given exposure, both in milliseconds, which matches the timeout in
            // WaitForImageTransferred.
            CheckResult(PCO_SetDelayExposureTime(m_hCamera, 0, uiExposureTime, (ushort)Time_Base.TIMEBASE_MS, (ushort)Time_Base.TIMEBASE_MS));
            if (bAutoTrigger)
                CheckResult(PCO_SetTriggerMode(m_hCamera, (ushort)Trigger_Mode.TRIGGER_MODE_AUTOTRIGGER));
            else
                CheckResult(PCO_SetTriggerMode(m_hCamera, (ushort)Trigger_Mode.TRIGGER_MODE_SOFTWARETRIGGER));
            CheckResult(PCO_SetBinning(m_hCamera, 1, 1));
            // Full standard sensor area with 1x1 binning; the actual size is then read back into
            // m_usSizeX and m_usSizeY.
            CheckResult(PCO_SetROI(m_hCamera, 1, 1, pcoCamera.strDescription.wMaxHorzResStdDESC, pcoCamera.strDescription.wMaxVertResStdDESC));
            CheckResult(PCO_GetSizes(m_hCamera, out m_usSizeX, out m_usSizeY, out ushort usCurrentSizeX, out ushort usCurrentSizeY));

            for (int i = 0; i < NUM_IMAGE_BUFFERS; i++)
            {
                hEvent = m_ImageReadyEvent[i].SafeWaitHandle.DangerousGetHandle();
                // Each buffer is X*Y*2 bytes, so a 100 x 50 image takes 10000 bytes; the SDK
                // signals the matching event through the handle passed here.
                CheckResult(PCO_AllocateBuffer(m_hCamera, ref m_sBufferNr[i], m_usSizeX * m_usSizeY * 2, ref m_pBuffer[i], ref hEvent));
            }

            // Armed only after every setting and buffer is in place.
            CheckResult(PCO_ArmCamera(m_hCamera));
        }
        public void StartRecording()
        {
            int nRetryCount = 0;
            int nResult = 0;
            // Only PCO_ERROR_FIRSTTIMEEVENTNOTIFICATION is retried. The post-increment test allows
            // up to four attempts in all; any other code, or zero, ends the loop at once.
            do
            {
                nResult = PCO_SetRecordingState(m_hCamera, 1);
                if (nResult != (int)PCO_ERROR.PCO_ERROR_FIRSTTIMEEVENTNOTIFICATION)
                    break;
            } while (nRetryCount++ < 3);

            CheckResult(nResult);
        }
        public void Trigger()
        {
            ushort usState;
            CheckResult(PCO_ForceTrigger(m_hCamera, out usState));
        }
        public bool WaitForImageTransferred(ushort usIndex)
        {
            // Queues this buffer for the next image, then waits on its event. The timeout is
            // (index + 1) times the exposure plus 1000 ms, so index 1 with 50 ms exposure waits
            // 1100 ms.
            CheckResult(PCO_AddBufferEx(m_hCamera, 0, 0, m_sBufferNr[usIndex], m_usSizeX, m_usSizeY, pcoCamera.strDescription.wDynResDESC));

            if (!m_ImageReadyEvent[usIndex].WaitOne(TimeSpan.FromMilliseconds((usIndex + 1) * m_uiExposureTime + 1000), true))
            {
                return false;
            }
            return true;
        }
        public bool StopCamera()
        {
            // Recording is stopped before pending images are cancelled; call this before
            // FreeBuffer.
            CheckResult(PCO_SetRecordingState(m_hCamera, 0));
            CheckResult(PCO_CancelImages(m_hCamera));
            return true;
        }

        public bool FreeBuffer()
        {
            for (int i = 0; i < NUM_IMAGE_BUFFERS; i++)
            {
                // Every index is freed and reset to -1, so PrepareCamera can allocate fresh
                // buffers later.
                CheckResult(PCO_FreeBuffer(m_hCamera, m_sBufferNr[i]));
                m_pBuffer[i] = IntPtr.Zero;
                m_sBufferNr[i] = -1;
            }
            return true;
        }
        public bool GetImage(ushort usIndex, out ushort usWidth, out ushort usHeight, ref byte[] bImageBuffer)
        {
            usWidth = 0;
            usHeight = 0;

            // Returns false without touching the event if the SDK does not flag the buffer as
            // ready.
            PCO_GetBufferStatus(m_hCamera, m_sBufferNr[usIndex], out uint uiStatus, out uint dw1Reserved);
            if ((uiStatus & (uint)PCOSDK.PCO.FLAGS.STATUS_BUFFER_READY) == 0)
            {
                return false;
            }

            // The event is reset here because it is manual-reset; otherwise the next wait on this
            // index would return at once.
            m_ImageReadyEvent[usIndex].Reset();

            // A new array replaces whatever the caller passed in, sized X*Y*2 bytes to match the
            // buffer.
            bImageBuffer = new byte[m_usSizeX * m_usSizeY * 2];
            Marshal.Copy(m_pBuffer[usIndex], bImageBuffer, 0, m_usSizeX * m_usSizeY * 2);
            usWidth = m_usSizeX;
            usHeight = m_usSizeY;

            return true;
        }
        public bool GetImageBuffer(ushort usIndex, out ushort usWidth, out ushort usHeight, out IntPtr bImageBuffer)
        {
            usWidth = 0;
            usHeight = 0;
            bImageBuffer = IntPtr.Zero;

            PCO_GetBufferStatus(m_hCamera, m_sBufferNr[usIndex], out uint uiStatus, out uint dw1Reserved);
            if ((uiStatus & (uint)PCOSDK.PCO.FLAGS.STATUS_BUFFER_READY) == 0)
            {
                return false;
            }

            m_ImageReadyEvent[usIndex].Reset();

            // Returns the SDK buffer itself rather than a copy; it is filled again when this index
            // is queued again and is released by FreeBuffer.
            bImageBuffer = m_pBuffer[usIndex];
            usWidth = m_usSizeX;
            usHeight = m_usSizeY;

            return true;
        }
        public bool ImageIndexToPhaseInfo(ushort usIndex, out double dPhi, out string sName)
        {
            dPhi = 0.0;
            sName = null;

            // Uses the cached phase fields, like SequenceImageCount, so indexes beyond that count
            // are rejected.
            if (usIndex >= SequenceImageCount)
                return false;

            ushort usPhaseImageCount;
            // Phase steps over 360 degrees: 1 when the phase number is 0, otherwise 2 to the power
            // of the phase number.
            if (usPhaseNumber == 0)
                usPhaseImageCount = 1;
            else
                usPhaseImageCount = (ushort)Math.Pow(2d, usPhaseNumber);

            if (usPhaseOrder == 0)
            {
                switch (usTapSelect)
                {
                    case 1:
                        // Integer division applies to usIndex / 2 and the other ushort divisions
                        // below, before the floating-point scaling.
                        dPhi = usIndex * 360.0 / usPhaseImageCount;
                        sName = string.Format("tap {0}, phi={1}°", "A", dPhi);
                        break;
                    case 2:
                        dPhi = (usIndex * 360.0 / usPhaseImageCount + 180.0) % 360;
                        sName = string.Format("tap {0}, phi={1}°", "B", dPhi);
                        break;
                    case 0:
                        // Even indexes are tap A and odd ones tap B, shifted by 180. With 2 phase
                        // steps, index 2 gives 180 on tap A and index 3 gives (180 + 180) % 360 =
                        // 0 on tap B.
                        dPhi = ((usIndex / 2) * 360.0 / usPhaseImageCount + 180.0 * (usIndex % 2)) % 360;
                        sName = string.Format("tap {0}, phi={1}°", ((usIndex % 2) == 0) ? "A" : "B", dPhi);
                        break;
                }
            }
            else if (usPhaseOrder == 1)
            {
                if (usAsymCorrection == 0)
                {
                    switch (usTapSelect)
                    {
                        case 1:
                            dPhi = ((usIndex / 2) * 360.0 / usPhaseImageCount + (usIndex % 2) * 180.0) % 360;
                            sName = string.Format("tap {0}, phi={1}°", "A", dPhi);
                            break;
                        case 2:
                            dPhi = ((usIndex / 2) * 360.0 / usPhaseImageCount + (usIndex % 2 + 1) * 180.0) % 360;
                            sName = string.Format("tap {0}, phi={1}°", "B", dPhi);
                            break;
                        case 0:
                            // Groups of four indexes share a phase step, with both parity bits
                            // adding 180. With 2 steps, index 5 gives 180 + 180 = 360 % 360 = 0 on
                            // tap B, and index 6 gives 180 + 180 = 0 on tap A.
                            dPhi = ((usIndex / 4) * 360.0 / usPhaseImageCount + (usIndex % 2 + usIndex / 2 % 2) * 180.0) % 360;
                            sName = string.Format("tap {0}, phi={1}°", ((usIndex % 2) == 0) ? "A" : "B", dPhi);
                            break;
                    }
                }
                else
                {
                    // With asymmetry correction on, the tap is ignored and each pair of indexes
                    // covers one phase step at 0 and 180 degrees, named "AB".
                    dPhi = ((usIndex / 2) * 360.0 / usPhaseImageCount + (usIndex % 2) * 180.0) % 360;
                    sName = string.Format("tap {0}, phi={1}°", "AB", dPhi);
                }
            }
            // Any phase order other than 0 or 1, or any tap select other than 0 to 2, still
            // returns true with dPhi 0 and sName null.
            return true;
        }
    }
}
