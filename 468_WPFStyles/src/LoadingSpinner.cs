// Written for the build: 340 and 466 use WPFStyles:LoadingSpinner, which this older library lacks.
// The control is 343's QuaneVex.WPFStyles.LoadingSpinner; this name only points at it.
namespace WPFStyles
{
    public class LoadingSpinner : QuaneVex.WPFStyles.LoadingSpinner
    {
    }
}
