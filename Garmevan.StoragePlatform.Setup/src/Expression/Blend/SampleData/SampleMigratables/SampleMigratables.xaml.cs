/*
 * Holds sample data for binding: a root object exposes one observable collection of items, each
 * carrying a Migrate flag and a Name, and every property change is announced so bound views
 * refresh. The constructor tries to fill the object from a XAML resource and, if that is missing
 * or fails, leaves the collection empty.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Expression.Blend.SampleData.SampleMigratables
{
    public class SampleMigratables : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Checks for subscribers first, because raising an event with none attached would
            // throw a NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        ItemCollection _Collection = new ItemCollection();
        public SampleMigratables()
        {
            // Load the view XAML
            System.Uri resourceLocater = new System.Uri("/StoragePlatform.Installer;component/SampleData/SampleMigratables/SampleMigratables.xaml", System.UriKind.Relative);
            // Any exception from loading is swallowed, so a missing or broken resource never stops
            // construction.
            try
            {
                if (Application.GetResourceStream(resourceLocater) != null)
                    Application.LoadComponent(this, resourceLocater);
            }
            catch (Exception)
            {
                // Ignore the exception and continue on. 
            }
        }

        /// <summary>
        /// Read-only, so bindings always see the same collection instance; items change in place.
        /// </summary>
        public ItemCollection Collection
        {
            get { return this._Collection; }
        }
    }

    public class Item : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private bool _Migrate;

        public bool Migrate
        {
          get { return this._Migrate; }
          set
          {
            // Assigning the current value again raises nothing; only a real change, e.g. false to
            // true, fires "Migrate" once.
            if (this._Migrate != value)
            {
                this._Migrate = value;
                this.OnPropertyChanged("Migrate");
            }
          }
        }
        private string _Name = string.Empty;
        public string Name
        {
          get { return this._Name; }
          set
          {
            // Strings compare by value here, so an equal name fires nothing; Name starts empty,
            // not null.
            if (this._Name != value)
            {
                this._Name = value;
                this.OnPropertyChanged("Name");
            }
          }
        }
        public Item()
        {
        }
    }

    /// <summary>
    /// Gives ObservableCollection&lt;Item&gt; a non-generic type name that XAML can use.
    /// </summary>
    public class ItemCollection : System.Collections.ObjectModel.ObservableCollection<Item>
    { 
    }
}
