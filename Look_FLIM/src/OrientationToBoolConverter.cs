/*
 * Lets a bool property, such as a radio button's check state, bind to an ImageOrientation value.
 * The converter parameter must be a string naming an ImageOrientation member, which Enum.Parse
 * turns into the value to compare with. Convert returns true when the two match. ConvertBack
 * returns that member when the value is true, and Binding.DoNothing when it is false, so
 * unchecking one option leaves the source unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ImageTools;

namespace Look_FLIM
{
    [ValueConversion(typeof(ImageOrientation), typeof(Boolean))]
    public sealed class OrientationToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is ImageOrientation)) return null;
            var orientation = (ImageOrientation)value;
            var targetValue = (ImageOrientation)Enum.Parse(typeof(ImageOrientation), (String)parameter);
            return (orientation == targetValue);
            
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Boolean)) return null;
            var boolValue = (Boolean)value;
            if (boolValue)
                return (ImageOrientation)Enum.Parse(typeof(ImageOrientation), (String)parameter);
            else
                return Binding.DoNothing; 
        }
    }
}
