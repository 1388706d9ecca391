// Stand-in for the Fluent ribbon library: a WPF text box with its Header shown to the left. Its
// Text is the WPF TextBox.TextProperty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fluent
{
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(TextBox));
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public TextBox()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(HeaderProperty));
            header.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(header);
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(FrameworkElement.MinWidthProperty, 60.0);
            border.AppendChild(new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost"));
            panel.AppendChild(border);
            // The header shows to the left of a gray-bordered text area at least 60 wide, with
            // none of the ribbon styling the Fluent library draws.
            Template = new ControlTemplate(typeof(TextBox)) { VisualTree = panel };
        }
    }
}
