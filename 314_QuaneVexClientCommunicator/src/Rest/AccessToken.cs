namespace QuaneVex.Client.Communicator.Rest
{
    /// <summary>
    /// Credentials object handed out by NoCredentialInterceptor.getCredentials. An empty token has
    /// no properties, so merging it into a request body (JObject.FromObject) or a query
    /// (NetworkTools.dynamicToQuery) adds nothing.
    /// </summary>
    public class AccessToken
    {
    }
}
