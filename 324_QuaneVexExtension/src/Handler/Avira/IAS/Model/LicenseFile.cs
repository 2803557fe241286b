namespace QuaneVex.Extension.Handler.Avira.IAS.Model
{
    /// <summary>Request body of the IAS licence endpoint (ILicenseApi.LicenseGetPost); no caller fills it yet.</summary>
    public class LicenseFileRequest
    {
    }

    /// <summary>Answer of the IAS licence endpoint (ILicenseApi.LicenseGetPost); no caller reads it yet.</summary>
    public class LicenseFileResponse
    {
    }
}
