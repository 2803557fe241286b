// Written for the build: 340 uses WPFStyles:PasswordBox, which this older library lacks. The control
// is 343's QuaneVex.WPFStyles.PasswordBox; this name only points at it.
namespace WPFStyles
{
    public class PasswordBox : QuaneVex.WPFStyles.PasswordBox
    {
    }
}
