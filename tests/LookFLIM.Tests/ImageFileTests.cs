/*
 * Tests ImageFile.ValidateFile on small TIFF files that each test writes into its own temporary
 * directory. A file with its own software tag counts as Native. A 16-bit file without that tag
 * counts as CamWare, while a foreign tag, 8-bit depth, non-TIFF content or a missing file is
 * rejected as Unknown.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ImageTools;
using Xunit;

namespace LookFLIM.Tests
{
    public class ImageFileTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh directory with a unique name, so tests never see one
        /// another's files.
        /// </summary>
        private readonly string sDirectory = Path.Combine(Path.GetTempPath(), "LookFLIM.Tests." + Guid.NewGuid().ToString("N"));

        public ImageFileTests()
        {
            Directory.CreateDirectory(sDirectory);
        }

        public void Dispose()
        {
            // Deletes the directory recursively together with every file the test wrote.
            Directory.Delete(sDirectory, true);
        }

        /// <summary>
        /// Writes nPages identical pages of 4 x 2 zero-valued single-channel pixels, and adds a
        /// software tag only when sSoftware is not null.
        /// </summary>
        private string WriteTiff(string sName, int nPages, int nBitsPerSample, string sSoftware)
        {
            string sFileName = Path.Combine(sDirectory, sName);
            using (Tiff tif = Tiff.Open(sFileName, "w"))
            {
                // One row holds 4 pixels, so it is 8 bytes at 16 bits or 4 bytes at 8 bits.
                byte[] row = new byte[4 * nBitsPerSample / 8];
                for (int page = 0; page < nPages; page++)
                {
                    tif.SetField(TiffTag.IMAGEWIDTH, 4);
                    tif.SetField(TiffTag.IMAGELENGTH, 2);
                    tif.SetField(TiffTag.BITSPERSAMPLE, nBitsPerSample);
                    tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    // Two rows per strip keep each 2-row page in a single strip.
                    tif.SetField(TiffTag.ROWSPERSTRIP, 2);
                    if (sSoftware != null)
                        tif.SetField(TiffTag.SOFTWARE, sSoftware);
                    tif.WriteScanline(row, 0);
                    tif.WriteScanline(row, 1);
                    // Ends the current page so that the next loop pass starts a new directory; the
                    // page count that ValidateFile reports comes from these directories.
                    tif.WriteDirectory();
                }
            }
            return sFileName;
        }

        [Fact]
        public void NativeFileIsRecognisedWithItsPageCount()
        {
            Assert.True(ImageFile.ValidateFile(WriteTiff("native.tif", 4, 16, "Look@FLIM"), out int nPages, out FlimFileType fType));
            Assert.Equal(4, nPages);
            Assert.Equal(FlimFileType.Native, fType);
        }

        [Fact]
        public void FilesWithoutOwnSoftwareTagAreJudgedByTagsAndDepth()
        {
            Assert.True(ImageFile.ValidateFile(WriteTiff("camware.tif", 2, 16, null), out int nPages, out FlimFileType fType));
            Assert.Equal(FlimFileType.CamWareWithoutCorrection, fType);
            Assert.Equal(2, nPages);

            Assert.False(ImageFile.ValidateFile(WriteTiff("other.tif", 2, 16, "Other Program 2.0"), out nPages, out fType));
            Assert.Equal(FlimFileType.Unknown, fType);

            // A file without a software tag is accepted only at 16 bits, so an 8-bit one is
            // rejected.
            Assert.False(ImageFile.ValidateFile(WriteTiff("eightbit.tif", 1, 8, null), out nPages, out fType));
            Assert.Equal(FlimFileType.Unknown, fType);
        }

        [Fact]
        public void MissingAndNonTiffFilesAreRejected()
        {
            // The file has a .tif name but text content, so the extension alone does not pass
            // validation.
            string sText = Path.Combine(sDirectory, "notes.tif");
            File.WriteAllText(sText, "no image");
            Assert.False(ImageFile.ValidateFile(sText, out int nPages, out FlimFileType fType));
            Assert.False(ImageFile.ValidateFile(Path.Combine(sDirectory, "missing.tif"), out nPages, out fType));
            Assert.Equal(FlimFileType.Unknown, fType);
        }
    }
}
