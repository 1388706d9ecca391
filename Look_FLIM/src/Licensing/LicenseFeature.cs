/*
 * One feature of a signed licence: LicenseManager grants it when serial matches this PC's
 * fingerprint or the open camera's serial, as id says, and expires lies after LastCheck.
 */
using System;

namespace Licensing
{
    public enum LicenseType
    {
        ImageReferenceProcessing,
        ImageRecording
    }

    /// <summary>
    /// PC features name a machine fingerprint, camera features a camera serial number.
    /// </summary>
    public enum LicenseIDType
    {
        PC,
        Camera
    }

    public class LicenseFeature
    {
        public string software;
        public string version;
        public LicenseType type;
        public LicenseIDType id;
        public string serial;
        /// <summary>
        /// Stored in the licence to the second, in the invariant culture and without a time zone.
        /// </summary>
        public DateTime expires;

        public LicenseFeature(string software, string version, LicenseType type, LicenseIDType id, string serial, DateTime expires)
        {
            this.software = software;
            this.version = version;
            this.type = type;
            this.id = id;
            this.serial = serial;
            this.expires = expires;
        }
    }
}
