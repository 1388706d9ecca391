// Stand-in for the Fluent ribbon library: a toggle button that shows its Header as content. In a
// group (GroupName) it acts as a radio button: checking one unchecks the others of the group, and
// a checked one stays checked when clicked. Without a group it toggles freely.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Fluent
{
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        private static readonly List<WeakReference<ToggleButton>> groupMembers = new List<WeakReference<ToggleButton>>();

        public object Header { get { return Content; } set { Content = value; } }

        private string sGroupName;
        public string GroupName
        {
            get { return sGroupName; }
            set
            {
                sGroupName = value;
                groupMembers.Add(new WeakReference<ToggleButton>(this));
            }
        }

        protected override void OnToggle()
        {
            if (string.IsNullOrEmpty(GroupName) || IsChecked != true)
                base.OnToggle();
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            if (string.IsNullOrEmpty(GroupName))
                return;
            groupMembers.RemoveAll(member => !member.TryGetTarget(out ToggleButton button));
            foreach (WeakReference<ToggleButton> member in groupMembers.ToArray())
            {
                if (member.TryGetTarget(out ToggleButton button) && button != this && button.GroupName == GroupName && button.IsChecked == true)
                    button.SetCurrentValue(IsCheckedProperty, false);
            }
        }
    }
}
