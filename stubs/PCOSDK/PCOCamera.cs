// Stand-in for the camera SDK (namespace PCOSDK): one simulated FLIM camera on USB 3.0, the only
// interface on which it opens. It keeps what is set, fills queued buffers with generated 14-bit
// frames while recording and signals their events. Every call with a handle that is not open
// returns PCO_ERROR_INVALIDHANDLE.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PCOSDK
{
    public class PCOCamera
    {
        public PCO_CameraType strCamType;
        public PCO_General strGeneral;
        public PCO_Description strDescription;
        public PCO_Timing strTiming;
        public PCO_Recording strRecording;
        public PCO_Sensor strSensor;

        private const string CameraName = "FLIM camera";
        private const uint SerialNumber = 4711;
        private const ushort SensorWidth = 64;
        private const ushort SensorHeight = 64;
        private const ushort DynamicRange = 14;
        private static readonly uint[] PixelRates = { 12000000, 0, 24000000, 0 };

        private const int InvalidHandle = (int)PCO_ERROR.PCO_ERROR_INVALIDHANDLE;
        private const int InvalidBuffer = (int)PCO_ERROR.PCO_ERROR_INVALIDBUFFER;

        public string GetErrorText(int nErrorCode)
        {
            switch ((PCO_ERROR)nErrorCode)
            {
                case PCO_ERROR.PCO_NOERROR: return "No error.";
                case PCO_ERROR.PCO_ERROR_INVALIDHANDLE: return "The camera handle is not open.";
                case PCO_ERROR.PCO_ERROR_INVALIDBUFFER: return "The buffer number is not allocated.";
                case PCO_ERROR.PCO_ERROR_NOTRECORDING: return "The camera is not recording.";
                case PCO_ERROR.PCO_ERROR_BUFFERSIZE: return "The buffer is too small for the image.";
                case PCO_ERROR.PCO_ERROR_NOCAMERA: return "No camera found on this interface.";
                case PCO_ERROR.PCO_ERROR_FIRSTTIMEEVENTNOTIFICATION: return "First-time event notification.";
                default: return string.Format("Unknown error 0x{0:X8}.", nErrorCode);
            }
        }

        private class Buffer
        {
            public IntPtr Memory;
            public int Size;
            public IntPtr Event;
            public bool Ready;
        }

        private class Device
        {
            public uint PixelRate = PixelRates[0];
            public ushort[] Modulation = new ushort[4];
            public uint MasterFrequency;
            public uint RelativePhase;
            public ushort[] PhaseSequence = new ushort[6];
            public ushort[] ProcessingFlow = new ushort[10];
            public ushort RecordingState;
            public ushort TriggerMode;
            public uint Delay, Exposure;
            public ushort BinX = 1, BinY = 1;
            public ushort[] Roi = { 1, 1, SensorWidth, SensorHeight };
            public int FrameNumber;
            public Dictionary<short, Buffer> Buffers = new Dictionary<short, Buffer>();
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<IntPtr, Device> Devices = new Dictionary<IntPtr, Device>();
        private static int nextHandle = 0x100;

        private static Device Find(IntPtr hCamera)
        {
            Device device;
            return Devices.TryGetValue(hCamera, out device) ? device : null;
        }

        private static int Result(Device device)
        {
            return (device == null) ? InvalidHandle : 0;
        }

        private static int Set(IntPtr hCamera, Action<Device> write)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                if (d != null)
                    write(d);
                return Result(d);
            }
        }

        /// <summary>
        /// A handle that is not open reads as the default value.
        /// </summary>
        private static int Get<T>(IntPtr hCamera, Func<Device, T> read, out T value)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                value = (d != null) ? read(d) : default(T);
                return Result(d);
            }
        }

        /// <summary>
        /// Returns success without resetting anything, whereas the real SDK call resets the
        /// library.
        /// </summary>
        public static int PCO_ResetLib()
        {
            return 0;
        }

        /// <summary>
        /// Every field of open but the interface type is ignored, and each call hands out a new
        /// handle, so several handles can share the one simulated camera; the real SDK opens an
        /// actual camera chosen by those fields.
        /// </summary>
        public static int PCO_OpenCameraEx(ref IntPtr hCamera, ref PCO_OpenStruct open)
        {
            if (open.wInterfaceType != (ushort)Interface_Types.INTERFACE_USB3)
                return (int)PCO_ERROR.PCO_ERROR_NOCAMERA;
            lock (Sync)
            {
                hCamera = new IntPtr(nextHandle++);
                Devices.Add(hCamera, new Device());
                return 0;
            }
        }

        public static int PCO_CloseCamera(IntPtr hCamera)
        {
            return Set(hCamera, d =>
            {
                foreach (Buffer buffer in d.Buffers.Values)
                    Marshal.FreeHGlobal(buffer.Memory);
                Devices.Remove(hCamera);
            });
        }

        public static int PCO_GetCameraType(IntPtr hCamera, ref PCO_CameraType strCamType)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                if (d != null)
                {
                    strCamType.wCamType = (ushort)CamType.CAMERATYPE_PCO_FLIM;
                    strCamType.wInterfaceType = (ushort)Interface_Types.INTERFACE_USB3;
                    strCamType.dwSerialNumber = SerialNumber;
                    strCamType.strHardwareVersion.BoardNum = 1;
                    strCamType.strHardwareVersion.Board = new[] { new PCO_Board { szName = "main board", wBatchNo = 1, wRevision = 5 } };
                    strCamType.strFirmwareVersion.DeviceNum = 1;
                    strCamType.strFirmwareVersion.Device = new[] { new PCO_Device { szName = "FPGA", bMajorRev = 2, bMinorRev = 3 } };
                }
                return Result(d);
            }
        }

        public static int PCO_GetCameraName(IntPtr hCamera, StringBuilder szCameraName, ushort wSZCameraNameLen)
        {
            return Set(hCamera, d =>
            {
                szCameraName.Clear();
                szCameraName.Append(CameraName, 0, Math.Min(CameraName.Length, wSZCameraNameLen - 1));
            });
        }

        /// <summary>
        /// Fills only the camera type part of strGeneral; the real call also fills the health and
        /// temperature fields.
        /// </summary>
        public static int PCO_GetGeneral(IntPtr hCamera, ref PCO_General strGeneral)
        {
            return PCO_GetCameraType(hCamera, ref strGeneral.strCamType);
        }

        /// <summary>
        /// Fills only the sensor size, dynamic range and pixel rates, so other fields keep what the
        /// caller passed; the real call fills the whole description read from the camera.
        /// </summary>
        public static int PCO_GetCameraDescription(IntPtr hCamera, ref PCO_Description strDescription)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                if (d != null)
                {
                    strDescription.wMaxHorzResStdDESC = SensorWidth;
                    strDescription.wMaxVertResStdDESC = SensorHeight;
                    strDescription.wDynResDESC = DynamicRange;
                    strDescription.dwPixelRateDESC = (uint[])PixelRates.Clone();
                }
                return Result(d);
            }
        }

        /// <summary>
        /// This call and the next two only check the handle and leave the struct as passed, whereas
        /// the real SDK fills it with the camera's current timing, recording or sensor settings.
        /// </summary>
        public static int PCO_GetTimingStruct(IntPtr hCamera, ref PCO_Timing strTiming)
        {
            return Set(hCamera, d => { });
        }

        public static int PCO_GetRecordingStruct(IntPtr hCamera, ref PCO_Recording strRecording)
        {
            return Set(hCamera, d => { });
        }

        public static int PCO_GetSensorStruct(IntPtr hCamera, ref PCO_Sensor strSensor)
        {
            return Set(hCamera, d => { });
        }

        public static int PCO_GetRecordingState(IntPtr hCamera, out ushort wRecState)
        {
            return Get(hCamera, d => d.RecordingState, out wRecState);
        }

        /// <summary>
        /// Starting a recording restarts the frame numbers, so the first frame after it is frame 0.
        /// </summary>
        public static int PCO_SetRecordingState(IntPtr hCamera, ushort wRecState)
        {
            return Set(hCamera, d =>
            {
                if (wRecState != 0 && d.RecordingState == 0)
                    d.FrameNumber = 0;
                d.RecordingState = wRecState;
            });
        }

        /// <summary>
        /// The time bases are ignored and the two values are only stored; the real camera reads
        /// them in the given time base units.
        /// </summary>
        public static int PCO_SetDelayExposureTime(IntPtr hCamera, uint dwDelay, uint dwExposure, ushort wTimeBaseDelay, ushort wTimeBaseExposure)
        {
            return Set(hCamera, d => { d.Delay = dwDelay; d.Exposure = dwExposure; });
        }

        public static int PCO_SetTriggerMode(IntPtr hCamera, ushort wTriggerMode)
        {
            return Set(hCamera, d => d.TriggerMode = wTriggerMode);
        }

        public static int PCO_SetBinning(IntPtr hCamera, ushort wBinHorz, ushort wBinVert)
        {
            return Set(hCamera, d => { d.BinX = wBinHorz; d.BinY = wBinVert; });
        }

        public static int PCO_SetROI(IntPtr hCamera, ushort wRoiX0, ushort wRoiY0, ushort wRoiX1, ushort wRoiY1)
        {
            return Set(hCamera, d => d.Roi = new[] { wRoiX0, wRoiY0, wRoiX1, wRoiY1 });
        }

        /// <summary>
        /// The ROI corners are 1-based and inclusive, so 1..64 gives 64 pixels.
        /// </summary>
        public static int PCO_GetSizes(IntPtr hCamera, out ushort wXResAct, out ushort wYResAct, out ushort wXResMax, out ushort wYResMax)
        {
            wXResMax = SensorWidth;
            wYResMax = SensorHeight;
            Get(hCamera, d => (ushort)((d.Roi[3] - d.Roi[1] + 1) / d.BinY), out wYResAct);
            return Get(hCamera, d => (ushort)((d.Roi[2] - d.Roi[0] + 1) / d.BinX), out wXResAct);
        }

        /// <summary>
        /// A buffer number of -1 asks for a new buffer; an allocated number is given a new size.
        /// The event handle is kept and signalled when an image lands in the buffer.
        /// </summary>
        public static int PCO_AllocateBuffer(IntPtr hCamera, ref short sBufNr, int dwSize, ref IntPtr wBuf, ref IntPtr hEvent)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                if (d == null)
                    return InvalidHandle;
                Buffer buffer;
                if (sBufNr == -1)
                {
                    short nr = 0;
                    while (d.Buffers.ContainsKey(nr))
                        nr++;
                    sBufNr = nr;
                    buffer = new Buffer();
                    d.Buffers.Add(nr, buffer);
                }
                else if (!d.Buffers.TryGetValue(sBufNr, out buffer))
                    return InvalidBuffer;
                else
                    Marshal.FreeHGlobal(buffer.Memory);
                buffer.Memory = Marshal.AllocHGlobal(dwSize);
                buffer.Size = dwSize;
                buffer.Event = hEvent;
                buffer.Ready = false;
                wBuf = buffer.Memory;
                return 0;
            }
        }

        /// <summary>
        /// Runs action on the allocated buffer sBufNr, or answers why there is none.
        /// </summary>
        private static int WithBuffer(IntPtr hCamera, short sBufNr, Func<Device, Buffer, int> action)
        {
            lock (Sync)
            {
                Device d = Find(hCamera);
                if (d == null)
                    return InvalidHandle;
                Buffer buffer;
                if (!d.Buffers.TryGetValue(sBufNr, out buffer))
                    return InvalidBuffer;
                return action(d, buffer);
            }
        }

        public static int PCO_FreeBuffer(IntPtr hCamera, short sBufNr)
        {
            return WithBuffer(hCamera, sBufNr, (d, buffer) =>
            {
                Marshal.FreeHGlobal(buffer.Memory);
                d.Buffers.Remove(sBufNr);
                return 0;
            });
        }

        /// <summary>
        /// Only checks the handle, whereas the real call checks and applies the settings and fails
        /// on bad ones before recording may start.
        /// </summary>
        public static int PCO_ArmCamera(IntPtr hCamera)
        {
            return Set(hCamera, d => { });
        }

        /// <summary>
        /// Always reports one triggered image, whereas the real camera triggers only when it is
        /// ready and recording.
        /// </summary>
        public static int PCO_ForceTrigger(IntPtr hCamera, out ushort wTriggered)
        {
            return Get(hCamera, d => (ushort)1, out wTriggered);
        }

        /// <summary>
        /// Fills the buffer at once with the next frame: 14-bit samples in the top bits of each
        /// 16-bit word, a cosine over the frame number whose phase shifts along x, plus y.
        /// </summary>
        public static int PCO_AddBufferEx(IntPtr hCamera, uint dw1stImage, uint dwLastImage, short sBufNr, ushort wXRes, ushort wYRes, ushort wBitPerPixel)
        {
            // The real SDK queues the buffer and fills it when the camera delivers an image; here
            // the image is written during the call, so the buffer is ready and its event set
            // before the call returns.
            return WithBuffer(hCamera, sBufNr, (d, buffer) =>
            {
                if (d.RecordingState == 0)
                    return (int)PCO_ERROR.PCO_ERROR_NOTRECORDING;
                if (buffer.Size < wXRes * wYRes * 2)
                    return (int)PCO_ERROR.PCO_ERROR_BUFFERSIZE;

                short[] frame = new short[wXRes * wYRes];
                int nMax = (1 << wBitPerPixel) - 1;
                for (int y = 0; y < wYRes; y++)
                    for (int x = 0; x < wXRes; x++)
                    {
                        double dSample = nMax / 2 + nMax / 4 * Math.Cos(d.FrameNumber * Math.PI / 2 - x * 0.02) + y;
                        frame[y * wXRes + x] = unchecked((short)((int)dSample << (16 - wBitPerPixel)));
                    }
                Marshal.Copy(frame, 0, buffer.Memory, frame.Length);
                d.FrameNumber++;
                buffer.Ready = true;

                if (buffer.Event != IntPtr.Zero)
                {
                    EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.ManualReset);
                    signal.SafeWaitHandle = new SafeWaitHandle(buffer.Event, false);
                    signal.Set();
                }
                return 0;
            });
        }

        /// <summary>
        /// Only clears the ready flags, and the buffers stay allocated; the real call also takes
        /// every queued buffer out of the driver's queue.
        /// </summary>
        public static int PCO_CancelImages(IntPtr hCamera)
        {
            return Set(hCamera, d =>
            {
                foreach (Buffer buffer in d.Buffers.Values)
                    buffer.Ready = false;
            });
        }

        public static int PCO_GetBufferStatus(IntPtr hCamera, short sBufNr, out uint dwStatusDll, out uint dwStatusDrv)
        {
            uint uiStatus = 0;
            // The driver status is always 0 and the DLL status carries only the ready flag,
            // whereas the real call reports further status bits and errors for each buffer.
            dwStatusDrv = 0;
            int nResult = WithBuffer(hCamera, sBufNr, (d, buffer) =>
            {
                uiStatus = buffer.Ready ? (uint)PCO.FLAGS.STATUS_BUFFER_READY : 0;
                return 0;
            });
            dwStatusDll = uiStatus;
            return nResult;
        }

        public static int PCO_GetPixelRate(IntPtr hCamera, out uint dwPixelRate)
        {
            return Get(hCamera, d => d.PixelRate, out dwPixelRate);
        }

        public static int PCO_SetPixelRate(IntPtr hCamera, uint dwPixelRate)
        {
            return Set(hCamera, d => d.PixelRate = dwPixelRate);
        }

        public static int PCO_GetFlimModulationParameter(IntPtr hCamera, out ushort wSourceSelect, out ushort wOutputWaveform, out ushort wReserved1, out ushort wReserved2)
        {
            int nResult = Get(hCamera, d => d.Modulation, out ushort[] v);
            v = v ?? new ushort[4];
            wSourceSelect = v[0];
            wOutputWaveform = v[1];
            wReserved1 = v[2];
            wReserved2 = v[3];
            return nResult;
        }

        public static int PCO_SetFlimModulationParameter(IntPtr hCamera, ushort wSourceSelect, ushort wOutputWaveform, ushort wReserved1, ushort wReserved2)
        {
            return Set(hCamera, d => d.Modulation = new[] { wSourceSelect, wOutputWaveform, wReserved1, wReserved2 });
        }

        public static int PCO_GetFlimMasterModulationFrequency(IntPtr hCamera, out uint dwFrequency)
        {
            return Get(hCamera, d => d.MasterFrequency, out dwFrequency);
        }

        public static int PCO_SetFlimMasterModulationFrequency(IntPtr hCamera, uint dwFrequency)
        {
            return Set(hCamera, d => d.MasterFrequency = dwFrequency);
        }

        public static int PCO_GetFlimRelativePhase(IntPtr hCamera, out uint dwPhaseMilliDeg)
        {
            return Get(hCamera, d => d.RelativePhase, out dwPhaseMilliDeg);
        }

        public static int PCO_SetFlimRelativePhase(IntPtr hCamera, uint dwPhaseMilliDeg)
        {
            return Set(hCamera, d => d.RelativePhase = dwPhaseMilliDeg);
        }

        public static int PCO_GetFlimPhaseSequenceParameter(IntPtr hCamera, out ushort wPhaseNumber, out ushort wPhaseSymmetry, out ushort wPhaseOrder, out ushort wTapSelect, out ushort wReserved1, out ushort wReserved2)
        {
            int nResult = Get(hCamera, d => d.PhaseSequence, out ushort[] v);
            v = v ?? new ushort[6];
            wPhaseNumber = v[0];
            wPhaseSymmetry = v[1];
            wPhaseOrder = v[2];
            wTapSelect = v[3];
            wReserved1 = v[4];
            wReserved2 = v[5];
            return nResult;
        }

        public static int PCO_SetFlimPhaseSequenceParameter(IntPtr hCamera, ushort wPhaseNumber, ushort wPhaseSymmetry, ushort wPhaseOrder, ushort wTapSelect, ushort wReserved1, ushort wReserved2)
        {
            return Set(hCamera, d => d.PhaseSequence = new[] { wPhaseNumber, wPhaseSymmetry, wPhaseOrder, wTapSelect, wReserved1, wReserved2 });
        }

        public static int PCO_GetFlimImageProcessingFlow(IntPtr hCamera, out ushort wAsymmetryCorrection, out ushort wCalculationMode, out ushort wReferencingMode,
            out ushort wThresholdLow, out ushort wThresholdHigh, out ushort wOutputMode, out ushort wReserved1, out ushort wReserved2, out ushort wReserved3, out ushort wReserved4)
        {
            int nResult = Get(hCamera, d => d.ProcessingFlow, out ushort[] v);
            v = v ?? new ushort[10];
            wAsymmetryCorrection = v[0];
            wCalculationMode = v[1];
            wReferencingMode = v[2];
            wThresholdLow = v[3];
            wThresholdHigh = v[4];
            wOutputMode = v[5];
            wReserved1 = v[6];
            wReserved2 = v[7];
            wReserved3 = v[8];
            wReserved4 = v[9];
            return nResult;
        }

        public static int PCO_SetFlimImageProcessingFlow(IntPtr hCamera, ushort wAsymmetryCorrection, ushort wCalculationMode, ushort wReferencingMode,
            ushort wThresholdLow, ushort wThresholdHigh, ushort wOutputMode, ushort wReserved1, ushort wReserved2, ushort wReserved3, ushort wReserved4)
        {
            return Set(hCamera, d => d.ProcessingFlow = new[] { wAsymmetryCorrection, wCalculationMode, wReferencingMode, wThresholdLow, wThresholdHigh,
                wOutputMode, wReserved1, wReserved2, wReserved3, wReserved4 });
        }

        /// <summary>
        /// The simulated camera never reports warnings, errors or status bits.
        /// </summary>
        public static int PCO_GetCameraHealthStatus(IntPtr hCamera, out uint dwWarn, out uint dwErr, out uint dwStatus)
        {
            dwWarn = 0;
            dwErr = 0;
            dwStatus = 0;
            return Set(hCamera, d => { });
        }

        public static int PCO_GetCoolingSetpointTemperature(IntPtr hCamera, out short sCoolSet)
        {
            // A fixed 5 °C for every open handle, not read from a camera.
            return Get(hCamera, d => (short)5, out sCoolSet);
        }

        /// <summary>
        /// The sensor temperature is in tenths of a degree: 52 is 5.2 °C, near the 5 °C setpoint.
        /// </summary>
        public static int PCO_GetTemperature(IntPtr hCamera, out short sCCDTemp, out short sCamTemp, out short sPowTemp)
        {
            // The camera and power supply temperatures are fixed too, at 31 and 35 °C.
            Get(hCamera, d => (short)31, out sCamTemp);
            Get(hCamera, d => (short)35, out sPowTemp);
            return Get(hCamera, d => (short)52, out sCCDTemp);
        }
    }
}
