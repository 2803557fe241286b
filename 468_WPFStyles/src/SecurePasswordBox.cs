namespace WPFStyles
{
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Text shows one "●" per character while the real characters live only in Password. The two
    /// must stay the same length and aligned index by index, so every edit goes through the
    /// handlers below.
    /// </summary>
    public class SecurePasswordBox : TextBox
    {
        #region Constructor
        public SecurePasswordBox() : base()
        {
            // Each box gets its own SecureString; the registered default would be one instance
            // shared by every box that never set Password.
            Password = new SecureString();
            PreviewTextInput += OnPreviewTextInput;
            PreviewKeyDown += OnPreviewKeyDown;
            // Copy, Cut and Paste are blocked. Copying would yield only dots, and pasted text
            // would land in Text without reaching Password.
            CommandManager.AddPreviewExecutedHandler(this, PreviewExecutedHandler);
        }
        #endregion
        #region Properties

        /// <summary>
        /// Identifies the Password dependency property.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty;

        static SecurePasswordBox()
        {
            PasswordProperty = DependencyProperty.Register("Password", typeof(SecureString), typeof(SecurePasswordBox), new UIPropertyMetadata(new SecureString()));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SecurePasswordBox), new FrameworkPropertyMetadata(typeof(SecurePasswordBox)));
        }

        /// <summary>
        /// Sets or returns the password represented by a SecureString instance.
        /// </summary>
        public SecureString Password
        {
            get { return GetValue(PasswordProperty) as SecureString; }
            set { SetValue(PasswordProperty, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Handles the PreviewExcutedRouted events in order to prevent copy/cut/paste operations.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="executedRoutedEventArgs">An instance of <see cref="ExecutedRoutedEventArgs"/> containing the details of the event.</param>
        private static void PreviewExecutedHandler(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            if (executedRoutedEventArgs.Command == ApplicationCommands.Copy || executedRoutedEventArgs.Command == ApplicationCommands.Cut || executedRoutedEventArgs.Command == ApplicationCommands.Paste)
            {
                // Marking the command handled in the preview stage stops the TextBox from carrying
                // it out.
                executedRoutedEventArgs.Handled = true;
            }
        }

        /// <summary>
        /// Handles the PrevieTextInput event, which is raised when a character has been entered to insert into the text.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="textCompositionEventArgs">An instance of <see cref="TextCompositionEventArgs"/> containing the details of the event.</param>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs textCompositionEventArgs)
        {
            AddToSecureString(textCompositionEventArgs.Text);
            // Handled stops the TextBox from inserting the typed characters itself.
            textCompositionEventArgs.Handled = true;
        }

        /// <summary>
        /// Handles the PreviewKeyDown event in order to handle backspace and delete keys.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="keyEventArgs">An instance of <see cref="KeyEventArgs"/> containing the details of the event.</param>
        private void OnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            // While Alt is held the key arrives as Key.System with the real key in SystemKey.
            Key key = ((keyEventArgs.Key == Key.System) ? keyEventArgs.SystemKey : keyEventArgs.Key);
            switch (key)
            {
                case Key.Space:
                    {
                        AddToSecureString(" ");
                        keyEventArgs.Handled = true;
                        break;
                    }
                case Key.Back:
                case Key.Delete:
                    {
                        // A selection is removed as one block from both Text and Password.
                        if (SelectionLength > 0)
                        {
                            RemoveFromSecureString(SelectionStart, SelectionLength);
                        }
                        else if (key == Key.Delete && CaretIndex < Text.Length)
                        {
                            RemoveFromSecureString(CaretIndex, 1);
                        }
                        else if (key == Key.Back && CaretIndex > 0)
                        {
                            // Worked case: caret 3 in five dots removes index 2 and leaves the
                            // caret at 2.
                            int newCaretIndex = CaretIndex;
                            if (CaretIndex > 0 && CaretIndex < Text.Length)
                            {
                                newCaretIndex--;
                            }
                            RemoveFromSecureString(CaretIndex - 1, 1);
                            CaretIndex = newCaretIndex;
                        }
                        // Handled even when nothing was removed, so the TextBox never edits Text
                        // on its own.
                        keyEventArgs.Handled = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds the provided character to the underlying secure string used to hold the password and then sets the textbox text.
        /// </summary>
        /// <param name="text">The text to add.</param>
        private void AddToSecureString(string text)
        {
            // Typing over a selection removes it first, keeping Text and Password aligned.
            if (SelectionLength > 0)
            {
                RemoveFromSecureString(SelectionStart, SelectionLength);
            }
            foreach (char c in text)
            {
                // Each character goes in at the caret, then the caret moves one on. "ab" at caret
                // 2 lands at indexes 2 and 3, with the caret at 4.
                int caretIndex = CaretIndex;
                Password.InsertAt(caretIndex, c);
                Text = Text.Insert(caretIndex++, "●");
                CaretIndex = caretIndex;
            }
        }

        /// <summary>
        /// Removes a section of characters from the underlying secure string used to hold the password and then sets the textbox text.
        /// </summary>
        /// <param name="startIndex">The start index to remove from.</param>
        /// <param name="trimLength">The number of characters to remove.</param>
        private void RemoveFromSecureString(int startIndex, int trimLength)
        {
            // The caret is saved and restored because replacing Text does not keep it in place.
            int caretIndex = CaretIndex;
            for (int i = 0; i < trimLength; i++)
            {
                // Removing at the same index repeatedly works because each removal shifts later
                // characters down. Start 1 with length 3 removes the original indexes 1, 2 and 3.
                Password.RemoveAt(startIndex);
            }
            Text = Text.Remove(startIndex, trimLength);
            CaretIndex = caretIndex;
        }
        #endregion
    }
}
