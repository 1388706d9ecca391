using System.Windows;
using System.Windows.Controls;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for TestWindow.xaml
    /// </summary>
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            // Loads the empty grid declared in TestWindow.xaml.
            InitializeComponent();
        }
    }
}
