// Stand-in for the Fluent ribbon library: WPF buttons and a check box that show their Header as
// content.
namespace Fluent
{
    public class Button : System.Windows.Controls.Button
    {
        public object Header { get { return Content; } set { Content = value; } }
    }

    public class CheckBox : System.Windows.Controls.CheckBox
    {
        public object Header { get { return Content; } set { Content = value; } }
    }
}
