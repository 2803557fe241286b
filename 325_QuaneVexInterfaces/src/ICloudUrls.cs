/*
 * Declares three read-only cloud URL strings: config, queue and push.
 */
namespace QuaneVex.Interfaces
{
    public interface ICloudUrls
    {
        string Config { get; }
        string Queue { get; }
        string Push { get; }

    }
}
