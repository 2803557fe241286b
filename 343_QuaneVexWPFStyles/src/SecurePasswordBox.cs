/*
 * A TextBox that keeps the real characters in a SecureString while its visible Text holds one mask
 * character per entry. Typed text, Space, Backspace, Delete and Ctrl+V are caught in preview
 * handlers and applied to Password and Text together at the caret. The built-in Copy, Cut and
 * Paste commands are swallowed. Password and Text must stay the same length, since every edit uses
 * one index for both.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaneVex.WPFStyles
{
    public class SecurePasswordBox : TextBox
    {
        static SecurePasswordBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SecurePasswordBox),
                          new FrameworkPropertyMetadata(typeof(SecurePasswordBox)));
        }

        public SecurePasswordBox()
        {
            // The dependency property's default is a single SecureString shared by every instance,
            // so each box assigns its own here.
            this.Password = new SecureString();
            this.PreviewTextInput += this.OnPreviewTextInput;
            this.PreviewKeyDown += this.OnPreviewKeyDown;
            CommandManager.AddPreviewExecutedHandler(this, PreviewExecutedHandler);
        }

        /// <summary>
        /// This flag is static, so a Ctrl press recorded by one box is seen by every
        /// SecurePasswordBox until some key-down resets it.
        /// </summary>
        private static bool controlPressed = false;

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register(
                "Password",
                typeof(SecureString),
                typeof(SecurePasswordBox),
                new UIPropertyMetadata(new SecureString())
            );

        public SecureString Password
        {
            get
            {
                return (SecureString)this.GetValue(PasswordProperty);
            }
            set
            {
                this.SetValue(PasswordProperty, value);
            }
        }

        /// <summary>
        /// Empties the mask but leaves Password as it is; the Ctrl+V path clears Password itself
        /// before calling Add.
        /// </summary>
        public void Add(string text)
        {
            Text = string.Empty;
            AddToSecureString(text);
        }

        /// <summary>
        /// Replaces everything. For example, Paste("abc") leaves abc in Password, three mask
        /// characters in Text and the caret at 3.
        /// </summary>
        public void Paste(string text)
        {
            this.Text = string.Empty;
            this.Password.Clear();
            AddToSecureString(text);
        }

        /// <summary>
        /// Clears the box before reading the clipboard, so an ExternalException or missing data
        /// leaves it empty.
        /// </summary>
        public void pasteClipBoard()
        {
            Text = "";
            this.Password.Clear();
            IDataObject data = null;
            try
            {
                data = Clipboard.GetDataObject();
            }
            catch (ExternalException)
            {
                data = null;
            }

            if (data == null)
                return;

            if (data.GetDataPresent(DataFormats.Text))
            {
                string clipboard = data.GetData(DataFormats.Text).ToString();

                AddToSecureString(clipboard);
            }
        }

        /// <summary>
        /// Marks Copy, Cut and Paste as handled, so the TextBox never copies the mask or pastes
        /// plain text into Text.
        /// </summary>
        private static void PreviewExecutedHandler(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            if (executedRoutedEventArgs.Command == ApplicationCommands.Copy ||
                executedRoutedEventArgs.Command == ApplicationCommands.Cut ||
                executedRoutedEventArgs.Command == ApplicationCommands.Paste)
                executedRoutedEventArgs.Handled = true;
        }

        /// <summary>
        /// Setting Handled stops the TextBox from inserting the typed characters itself;
        /// AddToSecureString inserts a mask for each one instead.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs textCompositionEventArgs)
        {
            this.AddToSecureString(textCompositionEventArgs.Text);
            textCompositionEventArgs.Handled = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {

            // While Alt is held, the real key arrives in SystemKey, so it is unwrapped before
            // matching.
            Key key = keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key;
            // Ctrl+V needs an earlier Ctrl key-down plus V with Control still held. After a paste
            // the flag stays set, so pressing V again pastes again, while any other key clears it.
            if (controlPressed)
            {
                if (key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    try
                    {
                        string clipboardText = Clipboard.GetText();
                        ((SecurePasswordBox)sender).Password.Clear();
                        ((SecurePasswordBox)sender).Add(clipboardText);
                    }
                    catch
                    {
                        controlPressed = false;
                    }

                    return;
                }
                controlPressed = false;
            }
            controlPressed = false;

            switch (key)
            {
                case Key.Space:
                    this.AddToSecureString(" ");
                    keyEventArgs.Handled = true;
                    break;
                case Key.Back:
                case Key.Delete:
                    // A selection is removed first. Otherwise Delete removes the character after
                    // the caret and Backspace the one before it.
                    if (this.SelectionLength > 0)
                        this.RemoveFromSecureString(this.SelectionStart, this.SelectionLength);
                    else if (key == Key.Delete && this.CaretIndex < this.Text.Length)
                        this.RemoveFromSecureString(this.CaretIndex, 1);
                    else if (key == Key.Back && this.CaretIndex > 0)
                    {
                        int caretIndex = this.CaretIndex;

                        // Example with the caret at 2 of four: caretIndex becomes 1 and index 1 is
                        // removed. The caret ends at 1, overriding the old position that
                        // RemoveFromSecureString restored.
                        if (this.CaretIndex > 0 && this.CaretIndex < Text.Length)
                        {
                            caretIndex--;
                        }

                        this.RemoveFromSecureString(this.CaretIndex - 1, 1);

                        this.CaretIndex = caretIndex;
                    }
                    keyEventArgs.Handled = true;
                    break;
                case Key.Return:
                    keyEventArgs.Handled = true;


                    // The preview args are already handled, so a fresh KeyDown for Return is
                    // raised from this box to let ancestors' KeyDown handlers see Enter.
                    var routedEvent = new KeyEventArgs(InputManager.Current.PrimaryKeyboardDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return);
                    routedEvent.RoutedEvent = Keyboard.KeyDownEvent;
                    this.RaiseEvent(routedEvent);



                    break;
                case Key.LeftCtrl:
                    controlPressed = true;
                    break;
                    case Key.RightCtrl:
                    controlPressed = true;
                    break;
            }

        }

        /// <summary>
        /// Each character goes into Password and a mask goes into Text at the same caret index, and
        /// the caret is reset after each step because assigning Text does not keep it. Example:
        /// Text "●●" with the caret at 1, plus "xy", gives four masks and the caret at 3.
        /// </summary>
        private void AddToSecureString(string text)
        {
            if (this.SelectionLength > 0)
                this.RemoveFromSecureString(this.SelectionStart, this.SelectionLength);
            foreach (char @char in text)
            {
                int caretIndex = this.CaretIndex;
                this.Password.InsertAt(caretIndex, @char);
                this.Text = this.Text.Insert(caretIndex++, "●");
                this.CaretIndex = caretIndex;
            }
        }

        private void RemoveFromSecureString(int startIndex, int trimLength)
        {
            var caretIndex = this.CaretIndex;

            // RemoveAt uses a fixed startIndex because each removal shifts the rest left. Example:
            // start 1 and length 2 on abcd removes b, then c.
            for (var i = 0; i < trimLength; i++)
            {
                this.Password.RemoveAt(startIndex);
            }
            this.Text = this.Text.Remove(startIndex, trimLength);
            this.CaretIndex = caretIndex;
        }



    }
}
