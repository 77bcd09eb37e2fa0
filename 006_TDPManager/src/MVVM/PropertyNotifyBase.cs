/*
 * Base class for view models that notifies bindings of changes. Derived classes change a value and
 * then call OnPropertyChanged with either the property name or ready-made event args, and the
 * PropertyChanged event fires on this instance.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TDPManager.MVVM
{
    abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        protected PropertyNotifyBase()
        {
        }

        /// <summary>
        /// Only compiled into DEBUG builds. It looks the name up among this object's properties but
        /// does nothing with what it finds.
        /// </summary>
        [Conditional("DEBUG")]
        void VerifyPropertyName(string propertyName)
        {
            var property = TypeDescriptor.GetProperties(this)[propertyName];
        }

        #region Events

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers the event field is null, so the check prevents a
            // NullReferenceException.
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion

        #endregion
    }
}
