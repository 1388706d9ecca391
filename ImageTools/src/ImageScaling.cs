/*
 * Snapshots the scaling settings of images and merges such snapshots into a list keyed by image
 * type and name. An ImageScaling copies name, type, auto-scale flag, range and selection from an
 * Image. The list's Merge updates matching entries in place or appends unmatched ones.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ImageTools
{
    public class ImageScaling
    {
        public ImageScaling(Image image)
        {
            this.sName = image.Name;
            this.imageType = image.ImageType;
            this.IsAutoScaled = image.IsAutoScaled;
            this.ScaleMin = image.ScaleMin;
            this.ScaleMax = image.ScaleMax;
            this.IsSelected = image.IsSelected;
        }

        private string sName;
        private ImageType imageType;

        public string Name { get { return this.sName; } }
        public ImageType ImageType { get { return this.imageType; } }

        public bool IsAutoScaled { get; set; }
        public double ScaleMin { get; set; }
        public double ScaleMax { get; set; }
        public bool IsSelected { get; set; }
    }

    public class ImageScalingList : Collection<ImageScaling>
    {
        public void Merge(ImageScalingList scalingList)
        {
            foreach (ImageScaling newSI in scalingList)
            {
                bool found = false;
                foreach (ImageScaling si in this.Items)
                {
                    if (si.ImageType == newSI.ImageType && si.Name == newSI.Name)
                    {
                        si.IsAutoScaled = newSI.IsAutoScaled;
                        // The stored range is overwritten only for manually scaled entries; with
                        // auto-scaling on, the existing ScaleMin and ScaleMax are kept.
                        if (!si.IsAutoScaled)
                        {
                            si.ScaleMin = newSI.ScaleMin;
                            si.ScaleMax = newSI.ScaleMax;
                        }
                        si.IsSelected = newSI.IsSelected;
                        found = true;
                        break;
                    }
                }
                // An unmatched entry is added by reference, so later changes to it show in both
                // lists.
                if (!found)
                    this.Add(newSI);
            }
        }
        public void Merge(ImageList imageList)
        {
            // A null list leaves this one unchanged.
            if (imageList != null)
                this.Merge(imageList.ScalingInfo);
        }
    }
}
