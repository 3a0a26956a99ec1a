/*
 * Base class that raises PropertyChanged with a given property name, for derived classes to call
 * when a property changes.
 */
using System.ComponentModel;

namespace ViewImageKing360
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }



}
