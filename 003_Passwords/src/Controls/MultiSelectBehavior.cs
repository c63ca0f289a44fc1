/*
 * Mirrors a ListBox's selection into a bindable property. Once attached, every SelectionChanged on
 * the list box copies its SelectedItems into the SelectedItems dependency property, where a
 * binding can carry it onward. Detaching removes the handler again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Collections;

namespace Passwords.Controls
{
    public class MultiSelectBehavior : Behavior<ListBox>
    {
        /// <summary>
        /// Bindable SelectedItems
        /// </summary>
        public IList SelectedItems
        {
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }
        /// <summary>
        /// Defaults to null, so bound code sees no selection until the first SelectionChanged
        /// fires.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(
                "SelectedItems",
                typeof(IList),
                typeof(MultiSelectBehavior),
                new PropertyMetadata(null)
            );

        protected override void OnAttached()
        {
            ListBox lb = this.AssociatedObject;
            lb.SelectionChanged += OnSelectionChanged;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            // Unsubscribing here stops the list box from calling into this behavior after detach.
            this.AssociatedObject.SelectionChanged -= OnSelectionChanged;
            base.OnDetaching();
        }

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SelectedItems = this.AssociatedObject.SelectedItems;
        }
    }
}
