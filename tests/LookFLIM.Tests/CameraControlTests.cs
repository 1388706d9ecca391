/*
 * Tests for CameraControl that run against whatever camera the SDK reports first. They open it,
 * read its name and description, write FLIM settings and read them back, and record a two-image
 * sequence. They also check the error reporting on a closed camera and how each image index maps
 * to a tap and a phase angle. Every test that opens the camera closes it at its end, and the
 * sequence test also stops recording and frees the buffer first.
 */
using System.Collections.Generic;
using System.Linq;
using Camera;
using Xunit;

namespace LookFLIM.Tests
{
    public class CameraControlTests
    {
        /// <summary>
        /// Opens the first camera and fails the test at once if none opens; the caller owns the
        /// open camera and must call Close.
        /// </summary>
        private static CameraControl OpenCamera()
        {
            CameraControl camera = new CameraControl();
            Assert.True(camera.OpenFirstCamera());
            return camera;
        }

        [Fact]
        public void OpenFirstCameraNamesTheCameraAndReadsItsDescription()
        {
            CameraControl camera = new CameraControl();
            // The out overload also yields a display name that, as asserted, combines the camera
            // type, the interface and the serial number.
            Assert.True(camera.OpenFirstCamera(out string name));
            try
            {
                Assert.Equal("FLIM camera @ USB 3.0 (4711)", name);
                // A 14-bit sample depth gives a largest sample value of 2^14 - 1 = 16383.
                Assert.Equal(14u, camera.SampleBitCount);
                Assert.Equal(16383u, camera.MaxSampleValue);
                Assert.Equal(new uint[] { 12000000, 24000000 }, camera.ValidPixelClocks);
                Assert.Equal(new[] { "main board v1.05", "FPGA v2.03" },
                    camera.FirmwareVersions.ToString().Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                // Closing in finally releases the camera even when an assertion fails, so that
                // later tests can open it again.
                camera.Close();
            }
            Assert.False(camera.IsOpen);
        }

        [Fact]
        public void FlimSettingsAreWrittenToTheCameraAndReadBack()
        {
            CameraControl camera = OpenCamera();
            // The expected image counts trace as follows: 0 phases give 2 images and 2 phases give
            // 4; symmetry 1 doubles that to 8; selecting a single tap halves it to 4; asymmetry
            // correction halves it again to 2.
            camera.PhaseNumber = 0;
            Assert.Equal((ushort)2, camera.SequenceImageCount);
            camera.PhaseNumber = 2;
            Assert.Equal((ushort)4, camera.SequenceImageCount);
            camera.PhaseSymmetry = 1;
            Assert.Equal((ushort)8, camera.SequenceImageCount);
            camera.TapSelect = 1;
            Assert.Equal((ushort)4, camera.SequenceImageCount);
            camera.AsymCorrection = 1;
            Assert.Equal((ushort)2, camera.SequenceImageCount);

            // The properties read back as nullable values, which here equal the values just
            // written.
            Assert.Equal((ushort?)2, camera.PhaseNumber);
            Assert.Equal((ushort?)1, camera.PhaseSymmetry);
            Assert.Equal((ushort?)1, camera.TapSelect);
            Assert.Equal((ushort?)1, camera.AsymCorrection);

            Assert.Equal(100000d, camera.MasterModulationFrequency);
            // The first four info words are expected to be the serial 4711, the bit depth 14, the
            // first valid pixel clock and the modulation frequency of 100000.
            Assert.Equal(new uint[] { 4711, 14, 12000000, 100000 }, camera.FlimImageInfo.Take(4));
            camera.RelativePhase = 12.345f;
            Assert.Equal(12.345f, camera.RelativePhase.Value, 3);
            // Word 4 holds the relative phase in thousandths, so 12.345 is stored as 12345; the
            // read-back value is compared to three decimal places.
            Assert.Equal(12345u, camera.FlimImageInfo[4]);
            Assert.Equal(0, camera.LastErrorCode);
            camera.Close();
        }

        [Fact]
        public void RecordedSequenceDeliversDifferentFramesOfTheSensorSize()
        {
            CameraControl camera = OpenCamera();
            camera.PrepareCamera(10, false);
            camera.StartRecording();
            byte[][] frames = new byte[2][];
            // For each slot the order is trigger, then wait for the transfer, then fetch the
            // image; GetImage allocates or fills the array passed by ref.
            for (ushort slot = 0; slot < 2; slot++)
            {
                camera.Trigger();
                Assert.True(camera.WaitForImageTransferred(slot));
                Assert.True(camera.GetImage(slot, out ushort width, out ushort height, ref frames[slot]));
                // 64 x 64 pixels at two bytes each gives 8192 bytes.
                Assert.Equal(64 * 64 * 2, frames[slot].Length);
                Assert.Equal(64, width);
                Assert.Equal(64, height);
            }
            Assert.NotEqual(frames[0], frames[1]);
            // 14-bit samples sit in the top bits, so the two low bits of each word are clear.
            Assert.All(frames[0].Where((b, i) => i % 2 == 0), b => Assert.Equal(0, b & 3));
            // Recording is stopped before the buffer is freed.
            Assert.True(camera.StopCamera());
            Assert.True(camera.FreeBuffer());
            Assert.Equal(0, camera.LastErrorCode);
            camera.Close();
        }

        [Fact]
        public void CallOnClosedCameraRecordsAndAnnouncesTheError()
        {
            // This camera is never opened, so every call below works on a closed device.
            CameraControl camera = new CameraControl();
            List<string> changed = new List<string>();
            camera.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            camera.Trigger();
            Assert.NotEqual(0, camera.LastErrorCode);
            Assert.Contains("LastErrorCode", changed);
            // Reads on a closed camera give null, and FlimImageInfo gives ten zero words, rather
            // than throwing.
            Assert.Null(camera.PhaseNumber);
            Assert.Equal(new uint[10], camera.FlimImageInfo);
        }

        private static string PhaseInfo(CameraControl camera, ushort index)
        {
            // Only the name is returned; the phase angle phi is discarded.
            Assert.True(camera.ImageIndexToPhaseInfo(index, out double phi, out string name));
            return name;
        }

        [Fact]
        public void ImageIndexToPhaseInfoFollowsOrderTapAndAsymmetry()
        {
            CameraControl camera = OpenCamera();
            camera.PhaseNumber = 2;
            camera.TapSelect = 1;
            // With 2 phases and only tap A selected there are 2 images, and index 1 is tap A at
            // 90°; an index equal to the image count is out of range and gives false.
            Assert.Equal("tap A, phi=90°", PhaseInfo(camera, 1));
            Assert.False(camera.ImageIndexToPhaseInfo(camera.SequenceImageCount, out double phi, out string name));
            camera.TapSelect = 2;
            Assert.Equal("tap B, phi=270°", PhaseInfo(camera, 1));
            camera.TapSelect = 0;
            // With both taps, the images pair A at 90° (index 2) with B at 270° (index 3).
            Assert.Equal("tap B, phi=270°", PhaseInfo(camera, 3));
            Assert.Equal("tap A, phi=90°", PhaseInfo(camera, 2));

            camera.PhaseSymmetry = 1;
            camera.PhaseOrder = 1;
            // With symmetry and phase order 1, the 8 images put tap B at 270° at index 5 and tap A
            // at 180° at index 2.
            Assert.Equal("tap B, phi=270°", PhaseInfo(camera, 5));
            Assert.Equal("tap A, phi=180°", PhaseInfo(camera, 2));
            camera.TapSelect = 1;
            Assert.Equal("tap A, phi=270°", PhaseInfo(camera, 3));
            camera.TapSelect = 2;
            Assert.Equal("tap B, phi=90°", PhaseInfo(camera, 3));
            camera.TapSelect = 0;
            camera.AsymCorrection = 1;
            // With asymmetry correction on both taps, an image covers the taps combined, named AB.
            Assert.Equal("tap AB, phi=270°", PhaseInfo(camera, 3));
            camera.Close();
        }
    }
}
