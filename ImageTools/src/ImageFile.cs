using BitMiracle.LibTiff.Classic;

namespace ImageTools
{
    public static class ImageFile
    {
        private const TiffTag CamWareTag = (TiffTag)50495;
        private const int CamWareCorrectionId = 900;

        /// <summary>
        /// A single SOFTWARE value marks the file as native only when it matches exactly; any other
        /// value leaves it Unknown without checking further tags. Without SOFTWARE, CamWareTag
        /// decides when present. Only when that tag is absent does a depth of 16 bits per sample
        /// count, as a file without correction.
        /// </summary>
        public static bool ValidateFile(string sFileName, out int nPages, out FlimFileType fType)
        {
            bool bResult = false;

            nPages = 0;
            fType = FlimFileType.Unknown;

            // Open and check for .tiff type
            using (Tiff image = Tiff.Open(sFileName, "r"))
            {
                // A missing file or one that is no TIFF opens as null.
                if (image == null)
                    return false;
                nPages = image.NumberOfDirectories();
                FieldValue[] value = image.GetField(TiffTag.SOFTWARE);
                if (value != null && value.Length == 1)
                {
                    string sSoftware = value[0].ToString();
                    if(sSoftware=="Look@FLIM")
                    {
                        fType = FlimFileType.Native;
                    }
                }
                else
                {
                    value = image.GetField(CamWareTag);
                    if (value != null)
                    {
                        if (value.Length == 2)
                        {
                            if (value[0].ToInt() == CamWareCorrectionId)
                            {
                                fType = FlimFileType.CamWareWithCorrection;
                            }
                        }
                    }
                    else
                    {
                        value = image.GetField(TiffTag.BITSPERSAMPLE);
                        if (value != null)
                        {
                            if (value.Length == 1)
                            {
                                if (value[0].ToInt() == 16)
                                {
                                    fType = FlimFileType.CamWareWithoutCorrection;
                                }
                            }
                        }
                    }
                }
                bResult = (fType != FlimFileType.Unknown);
            }

            return bResult;
        }

    }
}
