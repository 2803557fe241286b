/*
 * A TextBox that shows one ● per typed character and keeps the real characters in the Password
 * dependency property. Keyboard input and text composition are intercepted before the base TextBox
 * acts on them, and each accepted edit is applied to Password and Text at the same index, so that
 * character i of Text stands for character i of Password. Clipboard and undo commands are blocked
 * so Text cannot change outside those paired edits. Setting Password directly does not update
 * Text.
 */
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace QuaneVex.WPFStyles
{
    public class PasswordBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PasswordProperty;
        
        static PasswordBox()
        {
            // Defaults to an empty string, so the insert in AddToSecureString has a string to work
            // on.
            PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(PasswordBox), new UIPropertyMetadata(""));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
        }

        public PasswordBox()
        {
            PreviewTextInput += OnPreviewTextInput;
            PreviewKeyDown += OnPreviewKeyDown;
            // Command handlers catch clipboard and undo actions that arrive without text input,
            // such as menu items or shortcuts.
            CommandManager.AddPreviewExecutedHandler(this, PreviewExecutedHandler);
        }

        public string Password
        {
            get
            {
                return (string)GetValue(PasswordProperty);
            }
            set
            {
                SetValue(PasswordProperty, value);
            }
        }

        /// <summary>
        /// Gives code a way to insert text even though the Paste command is blocked; it replaces
        /// any selection like typed input.
        /// </summary>
        public void Paste(string text)
        {
            AddToSecureString(text);
        }

        private static void PreviewExecutedHandler(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            // Cut, paste, undo and redo would edit Text without touching Password, and copy would
            // copy only the bullets.
            if (executedRoutedEventArgs.Command == ApplicationCommands.Copy || executedRoutedEventArgs.Command == ApplicationCommands.Cut || executedRoutedEventArgs.Command == ApplicationCommands.Paste
                || executedRoutedEventArgs.Command == ApplicationCommands.Undo || executedRoutedEventArgs.Command == ApplicationCommands.Redo)
            {
                executedRoutedEventArgs.Handled = true;
            }
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs textCompositionEventArgs)
        {
            AddToSecureString(textCompositionEventArgs.Text);
            // Marking the input handled stops the base TextBox from inserting the real characters
            // itself.
            textCompositionEventArgs.Handled = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key;
            // Built from the raw Key, so an Alt-combined key maps from Key.System and falls
            // outside the ranges below.
            int virtutalKey = KeyInterop.VirtualKeyFromKey(keyEventArgs.Key);
            
            // Windows virtual-key ranges for digits, letters, numpad keys, punctuation and space;
            // these are left alone here so their characters arrive through text input instead.
            bool isNum = virtutalKey >= 48 && virtutalKey <= 57;
            bool isChar = virtutalKey >= 65 && virtutalKey <= 90;
            bool isNumPad = virtutalKey >= 96 && virtutalKey <= 110;
            bool isSpecialChar = virtutalKey >= 186 && virtutalKey <= 192;
            bool isSpecialChar1 = virtutalKey >= 219 && virtutalKey <= 223;
            bool isSpace = virtutalKey == 32;

            if (isSpace || isNum || isChar || isNumPad || isSpecialChar || isSpecialChar1)
            {
                return;
            }

            switch (key)
            {
                // Arrow left and right keep their default caret movement.
                case Key.Left:
                case Key.Right:
                    return;
                // Plain Space has virtual key 32 and returns above, so this case runs only when
                // Space arrives as a system key, such as with Alt held.
                case Key.Space:
                    AddToSecureString(" ");
                    keyEventArgs.Handled = true;
                    break;
                case Key.Back:
                    // A selection is removed as a whole; otherwise the character before the caret
                    // goes, e.g. caret 3 in "abcd" removes "c" and leaves the caret at 2.
                    if (SelectionLength > 0)
                    {
                        RemoveFromSecureString(SelectionStart, SelectionLength);
                    }
                    else if (CaretIndex > 0 && CaretIndex > 0 && CaretIndex <= Text.Length)
                    {
                        int currentCaretIndex = (CaretIndex - 1);
                        RemoveFromSecureString(currentCaretIndex, 1);
                        CaretIndex = currentCaretIndex;
                    }
                    
                    keyEventArgs.Handled = true;
                    break;
                case Key.Delete:
                    // Without a selection, removes the character after the caret; at the end of
                    // the text nothing happens.
                    if (SelectionLength > 0)
                    {
                        RemoveFromSecureString(SelectionStart, SelectionLength);
                    }
                    else if(key == Key.Delete && CaretIndex < Text.Length )
                    {
                        RemoveFromSecureString(CaretIndex, 1);
                    }
                    
                    keyEventArgs.Handled = true;
                    break;
                case Key.Return:
                    // Suppressed so Enter never adds a line to the bullets.
                    keyEventArgs.Handled = true;
                    break;
                case Key.Tab:
                    // Tab keeps its default focus navigation.
                    return;
                default:
                    // Any other key, such as Home, End or Up, is swallowed so it cannot move the
                    // caret or edit Text.
                    keyEventArgs.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Inserts at the caret in both strings and moves the caret past the new text; e.g.
        /// Password "ab" with caret 1 and input "X" gives Password "aXb", Text "●●●" and caret 2.
        /// </summary>
        private void AddToSecureString(string text)
        {
            // A selection is replaced by typed text; removing it first also puts the caret at the
            // selection start, which the next line reads.
            if (SelectionLength > 0)
            {
                RemoveFromSecureString(SelectionStart, SelectionLength);
            }
            
            int currentCaretIndex = CaretIndex;
            text = text ?? string.Empty;
            // A null input becomes empty, so nothing is inserted in either string.
            Password = (Password ?? string.Empty).Insert(currentCaretIndex, text);
            Text = Text.Insert(currentCaretIndex, new string('●', text.Length));
            CaretIndex = currentCaretIndex + text.Length;
        }

        /// <summary>
        /// Cuts the same range from both strings and leaves the caret at its start; the range must
        /// fit inside Password and Text.
        /// </summary>
        private void RemoveFromSecureString(int startIndex, int trimLength)
        {
            Password = Password.Remove(startIndex, trimLength);
            Text = Text.Remove(startIndex, trimLength);
            CaretIndex = startIndex;
        }
    }
}
