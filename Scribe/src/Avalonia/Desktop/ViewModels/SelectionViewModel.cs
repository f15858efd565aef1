/*
 * Wraps an item with a selected flag and passes each change of that flag, along with the item, to
 * an optional callback.
 */
using System;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.ViewModels
{
    public class SelectionViewModel<T> : ViewModelBase
    {
        private bool isSelected;
        private T item;
        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                if (this.isSelected == value)
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref this.isSelected, value);
                // The item and the new flag are passed only after the property change has been
                // raised.
                this.SelectionCallback?.Invoke(this.Item, this.isSelected);
            }
        }
        public T Item
        {
            get => this.item;
            set => this.RaiseAndSetIfChanged(ref this.item, value);
        }
        public Action<T, bool> SelectionCallback { get; set; }

        public SelectionViewModel(T source, bool selected = false)
        {
            this.Item = source;
            // The callback is still unset at this point, so the initial selection is not reported.
            // A callback set later only hears about subsequent changes.
            this.IsSelected = selected;
        }
    }
}
