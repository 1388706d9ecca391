/*
 * Models a tree of tri-state check boxes used to choose items to save. Group nodes carry a name,
 * an appendix and a child list. Leaf nodes carry an image object and have a null Children. Setting
 * IsChecked to true or false pushes that value down to every descendant. Each change then asks the
 * parent to recompute its state from its children: the shared value if all agree, or null if they
 * differ. This can ripple up to the root. Each node's Parent link is set when it is passed to
 * AddChild.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Look_FLIM
{
    public class SaveTreeViewModel : INotifyPropertyChanged
    {
        #region Data

        SaveTreeViewModel _parent;

        /// <summary>
        /// New nodes start unchecked, not undefined.
        /// </summary>
        bool? _isChecked = false;

        #endregion Data

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SaveTreeViewModel"/> class.
        /// </summary>
        public SaveTreeViewModel(string name, string appendix)
        {
            this.Name = name;
            this.Appendix = appendix;
            this.Children = new List<SaveTreeViewModel>();
            this.Image = null;
        }

        /// <summary>
        /// Leaf node: Children is null, so only nodes made by the other constructor can take
        /// children.
        /// </summary>
        public SaveTreeViewModel(string name, object image)
        {
            this.Name = name;
            this.Appendix = "";
            this.Children = null;
            this.Image = image;
        }

        public void AddChild(SaveTreeViewModel child)
        {
            this.Children.Add(child);
            child._parent = this;
            // Recomputes this node from its children after adding one. For example, adding a
            // checked child to unchecked siblings turns this node to null.
            VerifyCheckState();
        }

        private void Initialize()
        {
            foreach (SaveTreeViewModel child in this.Children)
            {
                child._parent = this;
                child.Initialize();
            }
        }

        #endregion Constructors

        #region Properties

        public List<SaveTreeViewModel> Children { get; private set; }

        public bool IsInitiallySelected { get; private set; }

        public string Name { get; private set; }
        public string Appendix { get; private set; }
        public object Image { get; private set; }

        public SaveTreeViewModel Parent
        {
            get { return _parent; }
        }

        // this is a 3-stage logical system: true/false/undefined
        public bool? IsChecked
        {
            get { return _isChecked; }
            set { this.SetIsChecked(value, true, true); }
        }

        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning when the value is unchanged stops the recursion between parents and
            // children.
            if (value == _isChecked)
                return;

            _isChecked = value;

            // Only a definite value is pushed down, so a null (mixed) state leaves the children as
            // they are. Children are updated with updateParent false, so the parent is not
            // re-verified once per child.
            if (updateChildren && _isChecked.HasValue && this.Children != null )
                this.Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));

            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            // The notice is raised after children and ancestors have been updated.
            this.OnPropertyChanged("IsChecked");
        }

        void VerifyCheckState()
        {
            // Takes the first child's state and drops to null at the first child that differs. For
            // example, children true, true, false give true, then null at the third. With no
            // children the state stays null.
            bool? state = null;
            for (int i = 0; i < this.Children.Count; ++i)
            {
                bool? current = this.Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            // Applies the result without pushing it back down to the children, and lets it
            // propagate to the parent.
            this.SetIsChecked(state, false, true);
        }

        #endregion Properties

        #region Private Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion INotifyPropertyChanged Members

        #endregion Private Methods
    }
}
