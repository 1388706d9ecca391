// Stand-in for the Fluent ribbon library: a tab whose group boxes stand side by side.
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
    [ContentProperty("Groups")]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel groupPanel = new StackPanel() { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = groupPanel;
        }

        public UIElementCollection Groups { get { return groupPanel.Children; } }
    }
}
