/*
 * Base for view models: Set writes a backing field and raises PropertyChanged with the calling
 * property's name, but only when the new value differs by the type's default equality.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorvaTro
{
    public class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Меняет поле и сообщает об этом. true — значение изменилось.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return false without notifying, so a Refresh that writes the same
            // status again raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
