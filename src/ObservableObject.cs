using System.ComponentModel;

namespace ZalroTra.GuiTest
{
    /// <summary>
    /// Base of the models the views bind to: raises PropertyChanged for a property name.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
