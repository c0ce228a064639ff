/*
 * A TextBox that looks like a borderless, wrapped label until a double click lets the user edit it
 * and shows a border; losing keyboard focus turns both back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace myCollections.Controls
{
    /// <summary>Wrapped read-only text that a double click makes editable until it loses focus.</summary>
    public class EditableTextBlock : TextBox
    {
        public EditableTextBlock()
        {
            IsReadOnly = true;
            TextWrapping = TextWrapping.Wrap;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // The base call comes first so the TextBox still handles the double click; then
            // editing is enabled and a one-pixel border marks the edit state.
            base.OnMouseDoubleClick(e);
            IsReadOnly = false;
            BorderThickness = new Thickness(1);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            IsReadOnly = true;
            BorderThickness = new Thickness(0);
        }
    }
}
