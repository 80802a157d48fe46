// Stand-in for the view-model base of the Welvidor.WPFAPI library, which cannot be had here:
// property-change notification and nothing more.
using System.ComponentModel;

namespace Welvidor.WPFAPI.ViewModels
{
    public abstract class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected VMBase()
        {
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
