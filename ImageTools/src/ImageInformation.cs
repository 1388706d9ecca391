/*
 * Pairs an Image with a file name. Both are plain settable properties with no checks, and both
 * stay null until assigned.
 */
namespace ImageTools
{
    public class ImageInformation
    {
        private Image   image;
        private string  sFileName;

        public Image Image
        {
            get { return image; }
            set { image = value; }

        }

        public string FileName
        {
            get { return sFileName; }
            set { sFileName = value; }
        }

        public ImageInformation()
        {

        }
    
    }
}
