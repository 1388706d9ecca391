// Stand-in for the Fluent ribbon library: a titled group whose controls stand side by side.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
    [ContentProperty("Items")]
    public class RibbonGroupBox : GroupBox
    {
        private readonly StackPanel itemPanel = new StackPanel() { Orientation = Orientation.Horizontal };

        public RibbonGroupBox()
        {
            Content = itemPanel;
            Margin = new Thickness(2, 0, 2, 0);
        }

        public UIElementCollection Items { get { return itemPanel.Children; } }
    }
}
