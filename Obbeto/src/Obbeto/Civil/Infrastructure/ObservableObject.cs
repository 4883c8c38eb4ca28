/*
 * Base for bindable models. Set stores a new value only when it differs from the old one and then
 * raises PropertyChanged. The event carries the caller's property name, which CallerMemberName
 * fills in for both Set and OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Obbeto.Civil.Infrastructure
{
    /// <summary>Базовый класс для WPF-моделей и view-моделей с INotifyPropertyChanged.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Устанавливает поле, если значение изменилось. Возвращает true, если изменилось.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The default comparer for T is used, so reference types compare through their Equals
            // override, and an equal value raises no event.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
