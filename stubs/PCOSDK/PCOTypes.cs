// Stand-in for the camera SDK (namespace PCOSDK): the structures, enumerations and flags that
// Camera.CameraControl uses, with names and numbers of this stand-in where the callers do not
// fix them.
using System.Runtime.InteropServices;

namespace PCOSDK
{
    public enum Interface_Types : ushort
    {
        INTERFACE_FIREWIRE = 1,
        INTERFACE_CAMERALINK = 2,
        INTERFACE_USB = 3,
        INTERFACE_GIGE = 4,
        INTERFACE_SERIAL = 5,
        INTERFACE_USB3 = 6,
        INTERFACE_CAMERALINKHS = 7,
        INTERFACE_COAXPRESS = 8
    }

    public enum CamType : ushort
    {
        CAMERATYPE_PCO_FLIM = 0x1800
    }

    public enum Time_Base : ushort
    {
        TIMEBASE_NS = 0,
        TIMEBASE_US = 1,
        TIMEBASE_MS = 2
    }

    public enum Trigger_Mode : ushort
    {
        TRIGGER_MODE_AUTOTRIGGER = 0,
        TRIGGER_MODE_SOFTWARETRIGGER = 1
    }

    public enum PCO_ERROR : int
    {
        PCO_NOERROR = 0,
        PCO_ERROR_INVALIDHANDLE = -1607196667,
        PCO_ERROR_INVALIDBUFFER = -1607196666,
        PCO_ERROR_NOTRECORDING = -1607196665,
        PCO_ERROR_BUFFERSIZE = -1607196664,
        PCO_ERROR_NOCAMERA = -1607196663,
        PCO_ERROR_FIRSTTIMEEVENTNOTIFICATION = -1073729532
    }

    public static class PCO
    {
        public enum FLAGS : uint
        {
            STATUS_BUFFER_READY = 0x00008000
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PCO_OpenStruct
    {
        public ushort wSize;
        public ushort wInterfaceType;
        public ushort wCameraNumber;
    }

    public struct PCO_Board
    {
        public string szName;
        public ushort wBatchNo;
        public ushort wRevision;
    }

    public struct PCO_HardwareVersion
    {
        public ushort BoardNum;
        public PCO_Board[] Board;
    }

    public struct PCO_Device
    {
        public string szName;
        public byte bMajorRev;
        public byte bMinorRev;
    }

    public struct PCO_FirmwareVersion
    {
        public ushort DeviceNum;
        public PCO_Device[] Device;
    }

    public struct PCO_CameraType
    {
        public ushort wCamType;
        public ushort wInterfaceType;
        public uint dwSerialNumber;
        public PCO_HardwareVersion strHardwareVersion;
        public PCO_FirmwareVersion strFirmwareVersion;
    }

    public struct PCO_General
    {
        public PCO_CameraType strCamType;
    }

    public struct PCO_Description
    {
        public ushort wMaxHorzResStdDESC;
        public ushort wMaxVertResStdDESC;
        public ushort wDynResDESC;
        public uint[] dwPixelRateDESC;
    }

    /// <summary>
    /// These structures are empty in this stub, unlike the SDK's timing, recording and sensor
    /// structures, which carry fields.
    /// </summary>
    public struct PCO_Timing
    {
    }

    public struct PCO_Recording
    {
    }

    public struct PCO_Sensor
    {
    }
}
