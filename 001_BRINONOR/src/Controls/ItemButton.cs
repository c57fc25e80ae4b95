/*
 * Button that carries its row's data item in Item for click handlers to read, and a Visible flag
 * mapped to Visibility. False gives Hidden, which still reserves the button's layout space.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRINONOR.Controls
{
    class ItemButton : Button
    {
        /// <summary>
        /// Registered as object, so any item can be bound; the click handler casts it.
        /// </summary>
        private static readonly DependencyProperty itemProperty = DependencyProperty.Register(
            "Item", typeof(object), typeof(ItemButton),
            new PropertyMetadata());
		private static readonly DependencyProperty visibleProperty = DependencyProperty.Register(
            "Visible", typeof(object), typeof(ItemButton),
            new PropertyMetadata(OnVisibleChanged));
        
        internal object Item
        {
            get { return GetValue(ItemButton.itemProperty); }
            set { SetValue(ItemButton.itemProperty, value); }
        }
        
        public bool Visible
        {
            get { return (bool)GetValue(ItemButton.visibleProperty); }
            set
            {
            	SetValue(ItemButton.visibleProperty, value);
            	this.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }
        
        static void OnVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        	// A null new value is ignored, which leaves the current visibility as it is.
        	if (e.NewValue == null)
        		return;
        	var b = d as ItemButton;
			b.Visibility = ((bool)e.NewValue) ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
