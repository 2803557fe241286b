namespace WPFStyles
{
    /// <summary>WPFStyles:PasswordBox as 340 uses it: 343's QuaneVex.WPFStyles.PasswordBox under this name.</summary>
    public class PasswordBox : QuaneVex.WPFStyles.PasswordBox
    {
    }
}
