// Stand-in for the Fluent ribbon library: a ribbon is a plain WPF tab control of ribbon tabs.
using System.Windows.Controls;

namespace Fluent
{
    public class Ribbon : TabControl
    {
        public RibbonTabItem SelectedTabItem
        {
            get { return SelectedItem as RibbonTabItem; }
            set { SelectedItem = value; }
        }
    }
}
