/*
 * Declares the enumerations used across the image tools: image kinds, list kinds, file kinds,
 * orientation, colour scale and display mode, most with explicit integer values.
 */
namespace ImageTools
{
    public enum ImageType
    {
        None = 0,
        FLIM_raw = 1,
        FLIM_averaged = 2,
        Calculated = 3,
        PhasorPlot = 4,
        NoiseMask = 5
    }

    public enum ImageListType
    {
        Unknown = 0,
        DataList = 1,
        DataResultList = 2,
        ReferenceList = 3,
        LiveList = 4,
        LiveResultList = 5
    }

    public enum FlimFileType
    {
        Unknown = 0,
        Native = 1,
        CamWareWithoutCorrection = 2,
        CamWareWithCorrection = 3
    }

    public enum ImageOrientation
    {
        Up = 0,
        Right = 1,
        Down = 2,
        Left = 3
    }
    
    public enum ColourScale
    {
        Grayscale = 0,
        Jet = 1
    }

    /// <summary>
    /// Unlike the others, these members take implicit values 0 to 3 in declaration order, so
    /// reordering them changes their numeric values.
    /// </summary>
    public enum DisplayType
    {
        Normal,
        Inverted,
        NormalDegree,
        InvertedDegree
    }
}
