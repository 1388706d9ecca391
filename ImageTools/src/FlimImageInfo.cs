/*
 * Holds a fixed block of 13 unsigned camera and acquisition values, filled by the constructor and
 * read through named properties indexed into that block. Three of the values can also be set, and
 * two of those are stored as scaled integers. The camera model and timestamp are kept beside the
 * block, not in it.
 */
using System;

namespace ImageTools
{
    public class FlimImageInfo
    {
        /// <summary>
        /// Always 13 slots; slots the constructor input does not reach stay 0.
        /// </summary>
        private uint[] uiFlimParameters = new uint[13];

        public uint CameraSerial        { get { return uiFlimParameters[0]; } }
        public uint SampleBitCount      { get { return uiFlimParameters[1]; } }
        public uint PixelClock          { get { return uiFlimParameters[2]; } }
        public uint MasterModulationFrequency { get { return uiFlimParameters[3]; } }
        public uint RelativePhase       { get { return uiFlimParameters[4]; } }
        public uint PhaseNumber         { get { return uiFlimParameters[5]; } }
        public uint PhaseSymmetry       { get { return uiFlimParameters[6]; } }
        public uint PhaseOrder          { get { return uiFlimParameters[7]; } }
        public uint TapSelect           { get { return uiFlimParameters[8]; } }
        public uint AsymCorrection      { get { return uiFlimParameters[9]; } }

        public uint ExposureTime        { get { return uiFlimParameters[10]; }  set { uiFlimParameters[10] = value; } }
        /// <summary>
        /// Stored in thousandths and truncated on set, e.g. 1.2345 is stored as 1234 and read back
        /// as 1.234.
        /// </summary>
        public double PhaseAngle        { get { return (double)uiFlimParameters[11] / 1000; }  set { uiFlimParameters[11] = (uint)(value * 1000); } }
        /// <summary>
        /// Stored in units of 1e-12 and truncated on set, e.g. 2.5e-9 is stored as 2500.
        /// </summary>
        public double TauRef            { get { return uiFlimParameters[12] * 1e-12; }  set { uiFlimParameters[12] = (uint)(value * 1000000000000); } }

        public DateTime TimeStamp       { get; set; }
        public string TimeStampString   { get; set; }
        public string CameraModel       { get; set; }

        public uint[] FlimParameters    { get { return uiFlimParameters; } }
        
        /// <summary>
        /// Copies the input element by element from index 0, so the input may hold at most 13
        /// values.
        /// </summary>
        public FlimImageInfo(uint[] uiImageInfo)
        {
            for (int i = 0; i < uiImageInfo.Length; i++)
            {
                uiFlimParameters[i] = uiImageInfo[i];
            }
        }
    }
}
