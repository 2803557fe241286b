namespace WPFStyles
{
    /// <summary>
    /// WPFStyles:LoadingSpinner as 340 and 466 use it: 343's QuaneVex.WPFStyles.LoadingSpinner
    /// under this name.
    /// </summary>
    public class LoadingSpinner : QuaneVex.WPFStyles.LoadingSpinner
    {
    }
}
