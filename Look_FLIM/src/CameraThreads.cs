/*
 * Runs camera acquisition on a background thread and publishes the results to the UI thread
 * through two dependency properties. StartLiveView sets the running flag and starts a worker that
 * repeats sequences until StopLiveView clears the flag and joins it. StartSingleSequence starts
 * the same worker body without the flag, so its do-while loop runs once. On each pass, TakeImages
 * triggers the camera frame by frame and wraps each buffer as an Image, and LiveViewThread turns a
 * complete sequence into an ImageList. Updates are posted with Dispatcher.BeginInvoke because a
 * DependencyObject may only be changed on the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;

using Camera;
using ImageTools;

using System.Windows;

namespace Look_FLIM
{
    class CameraThreads : DependencyObject, INotifyPropertyChanged
    {
        Camera.CameraControl camera;

        /// <summary>
        /// Set by StartLiveView and cleared by StopLiveView. The worker reads it both as its loop
        /// condition and inside TakeImages. StartSingleSequence leaves it false.
        /// </summary>
        bool bLiveViewRunning = false;
        public bool LiveViewRunning { get { return bLiveViewRunning; } }
        /// <summary>
        /// Holds the worker for both live view and single sequences. The IsAlive checks in the
        /// start methods refuse a new start while an earlier run is still going.
        /// </summary>
        Thread liveViewThread;

        /// <summary>
        /// Both wrappers are get-only. Values are written only by the worker through the
        /// dispatcher, and a failed or short sequence publishes null.
        /// </summary>
        public static readonly DependencyProperty LiveImageListProperty = DependencyProperty.Register("LiveImageList", typeof(ImageList), typeof(CameraThreads));
        public ImageList LiveImageList { get { return GetValue(LiveImageListProperty) as ImageList; } }
        /// <summary>
        /// Updated per frame only while the flag is false, which means during a single sequence or
        /// during the last sequence after StopLiveView.
        /// </summary>
        public static readonly DependencyProperty LiveIntensityImageProperty = DependencyProperty.Register("LiveIntensityImage", typeof(Image), typeof(CameraThreads));
        public Image LiveIntensityImage { get { return GetValue(LiveIntensityImageProperty) as Image; } }

        // INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public CameraThreads(Camera.CameraControl camera)
        {
            this.camera = camera;
        }


        /// <summary>
        /// Start camera thread for Live. When Live view is running the captured images are scaled down to preview size.
        /// </summary>
        /// <param name="uiExposureTime">Exposure time in ms</param>
        /// <param name="orientation"></param>
        /// <returns></returns>
        public bool StartLiveView(uint uiExposureTime, ImageOrientation orientation)
        {
            if (bLiveViewRunning || (liveViewThread != null && liveViewThread.IsAlive))
                return false;
            // Set before the thread starts, so the worker's first read sees live mode and picks
            // preview handling and the "Live Preview" name.
            bLiveViewRunning = true;
            liveViewThread = new Thread(new ThreadStart(() => LiveViewThread(uiExposureTime, orientation)));
            liveViewThread.Start();
            return true;
        }


        /// <summary>
        /// Stops camera thread for Live. Thread will exit after current image sequence has been run completely
        /// </summary>
        public void StopLiveView()
        {
            if (!bLiveViewRunning)
                return;
            bLiveViewRunning = false;
            // Blocks the caller until the worker has finished its current sequence and stopped the
            // camera.
            liveViewThread.Join();
        }


        /// <summary>
        /// Start camera thread to take a single sequence. Captured images will be in natural size (not preview)
        /// </summary>
        /// <param name="uiExposureTime">Exposure time in ms</param>
        /// <param name="orientation"></param>
        /// <returns></returns>
        public bool StartSingleSequence(uint uiExposureTime, ImageOrientation orientation)
        {
            if (bLiveViewRunning || (liveViewThread != null && liveViewThread.IsAlive))
                return false;
            // The flag stays false, so the worker runs exactly one sequence and publishes each
            // frame as it arrives.
            liveViewThread = new Thread(new ThreadStart(() => LiveViewThread(uiExposureTime, orientation)));
            liveViewThread.Start();
            return true;
        }

        void LiveViewThread(uint uiExposureTime, ImageOrientation orientation)
        {
            ushort usSequenceImageCount = camera.SequenceImageCount;
            bool bPreview = bLiveViewRunning;   // Preserve initial bLiveViewRunning since it may change if the thread is stopped with StopLiveView()
            string strListName = bLiveViewRunning ? "Live Preview" : "Live";

            FlimImageInfo flimImageInfo = new FlimImageInfo(camera.FlimImageInfo);
            flimImageInfo.ExposureTime = uiExposureTime;
            flimImageInfo.CameraModel = camera.Model;

            // Passes true only for a single sequence, which the method comments above link to
            // natural size rather than preview size.
            camera.PrepareCamera(uiExposureTime, !bPreview);
            camera.StartRecording();
            do
            {
                ImageList newImageList;
                // The same flimImageInfo object is passed to every ImageList built here; only its
                // timestamp is refreshed for each sequence.
                flimImageInfo.TimeStamp = DateTime.Now.ToUniversalTime();

                List<Image> imageList = TakeImages(usSequenceImageCount, orientation);

                // A camera error in TakeImages breaks out early, so a shorter list means failure,
                // and null is published instead of a partial ImageList.
                if (imageList.Count == usSequenceImageCount)      // Create a new ImageList with images grabbed and replace the current LiveImageList
                {
                    newImageList = new ImageList(strListName, strListName, imageList, flimImageInfo, bPreview);
                    newImageList.ImageListType = ImageListType.LiveList;
                    newImageList.IsPreviewImage = bPreview;
                }
                else
                    newImageList = null;

                // newImageList is declared inside the loop, so each queued lambda captures its own
                // list rather than whatever the latest pass produced.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetValue(LiveImageListProperty, newImageList);
                    RaisePropertyChanged("LiveImageList");
                }));

            } while (bLiveViewRunning);
            // Reached once after the last sequence, in live view and single-sequence mode alike.
            camera.StopCamera();
            camera.FreeBuffer();
        }

        /// <summary>
        /// Returns the frames in sequence order. On a timeout or a buffer failure it shows an error
        /// box from this worker thread and returns the frames gathered so far.
        /// </summary>
        List<Image> TakeImages(ushort usSequenceImageCount, ImageOrientation orientation)
        {
            IntPtr imageBuffer;
            ushort usWidth, usHeight;
            string strPhaseName;
            double dPhi;
            
            List<Image> images = new List<Image>();
            for (ushort ui = 0; ui < usSequenceImageCount; ui++)
            {
                camera.Trigger();
                // Frames alternate between two camera buffers: frame 0 uses buffer 0, frame 1 uses
                // buffer 1, and frame 2 uses buffer 0 again.
                if (camera.WaitForImageTransferred((ushort)(ui % 2)))
                {
                    if (!camera.GetImageBuffer((ushort)(ui % 2), out usWidth, out usHeight, out imageBuffer))
                    {
                        System.Windows.MessageBox.Show(string.Format("Cannot get camera buffer for image {0} of {1}!\nImage acquisition cancelled.", ui + 1, usSequenceImageCount),
                            "Camera Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        break;
                    }

                    // Phase name and angle depend on the frame's index within the
                    // sequence.
                    camera.ImageIndexToPhaseInfo(ui, out dPhi, out strPhaseName);

                    Image intensityImage = new Image(strPhaseName, imageBuffer, usWidth, usHeight, camera.SampleBitCount, camera.MaxSampleValue, dPhi, orientation);
                    images.Add(intensityImage);

                    // The flag is read live, so after StopLiveView the rest of the final live
                    // sequence is also published frame by frame. The value is queued before its
                    // notification, so listeners see the new image.
                    if (!bLiveViewRunning)
                    {
                        Dispatcher.BeginInvoke(new Action(() => SetValue(LiveIntensityImageProperty, intensityImage)));
                        Dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged("LiveIntensityImage")));
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(string.Format("Image transfer timed out for image {0} of {1}!\nImage acquisition cancelled.", ui + 1, usSequenceImageCount),
                        "Camera Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    break;
                }
            }
            return images;
        }
    }
}
