/*
 * Wraps a SecurePasswordBox with a toggle button that swaps it for a plain TextBox showing the
 * password. While the password is unlocked, each non-empty edit in the TextBox is copied back into
 * the secure box. Locking copies the text one last time, empties the TextBox and shows the secure
 * box again. isPasswordUnlocked records which of the two is visible.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaneVex.WPFStyles
{
    /// <summary>
    /// Interaktionslogik für PasswordBoxUC.xaml
    /// </summary>
    public partial class PasswordBoxUC : UserControl
    {
        public SecurePasswordBox SecurePasswordBox
        {
            get { return pwBox; }
            private set {  pwBox = value; }
        }

        /// <summary>
        /// Icon strings for the toggle button: lockIcon while the password is masked, unlockIcon
        /// while the plain text is shown.
        /// </summary>
        private readonly string lockIcon = "\uf023";
        private readonly string unlockIcon = "\uF3C1";

        private bool isPasswordUnlocked = false;

        public PasswordBoxUC()
        {
            InitializeComponent();
        }

        public void PasteClipboard()
        {
            this.pwBox.Paste();
        }

        public void Paste( string text)
        {
            this.pwBox.Paste( text );
        }

        public SecureString Password
        {
            get { return this.pwBox.Password; }
            set { this.pwBox.Password = value; }
        }

        /// <summary>
        /// Copies the SecureString into unmanaged memory and builds a managed string from it. The
        /// finally block zeroes and frees that buffer even if the conversion throws.
        /// </summary>
        public string PlainPassword
        {
            get
            {
                IntPtr unmanagedString = System.IntPtr.Zero;
                try
                {
                    unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(this.Password);
                    return Marshal.PtrToStringUni(unmanagedString);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
                }
            }
        }

        private void btn_icon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isPasswordUnlocked)
            {
                btn_icon.Icon = unlockIcon;
                txtbox.Visibility = Visibility.Visible;
                txtbox.Text = PlainPassword;
                pwBox.Visibility = Visibility.Hidden;
                isPasswordUnlocked = true;
            }
            else
            {
                btn_icon.Icon = lockIcon;
                isPasswordUnlocked = false;
                // The edited text is copied before txtbox is cleared. Clearing raises TextChanged,
                // which skips empty text, so the password just written is kept.
                updatePWbox(txtbox.Text);
                txtbox.Text = string.Empty;
                txtbox.Visibility = Visibility.Hidden;
                pwBox.Visibility = Visibility.Visible;

            }


        }

        private void txtbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(!string.IsNullOrEmpty(txtbox.Text))
            {
                updatePWbox(txtbox.Text);
            }
        }

        /// <summary>
        /// Clear empties the masked text, then Paste(string) clears the SecureString and adds
        /// content one character at a time.
        /// </summary>
        private void updatePWbox(string content)
        {
            pwBox.Clear();
            pwBox.Paste(content);
        }
    }
}
