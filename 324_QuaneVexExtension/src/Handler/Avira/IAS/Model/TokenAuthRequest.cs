namespace QuaneVex.Extension.Handler.Avira.IAS.Model
{
    /// <summary>Request body that only authenticates the container (IRegistryFilterApi.FilterPost).</summary>
    public class TokenAuthRequest
    {
        public string ContainerId { get; set; }
        public string Token { get; set; }
    }
}
