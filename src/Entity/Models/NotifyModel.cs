using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalveTro.Entity.Models
{
    /// <summary>
    /// Base of the models that views bind to: a setter that changes a value raises PropertyChanged.
    /// </summary>
    public abstract class NotifyModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
