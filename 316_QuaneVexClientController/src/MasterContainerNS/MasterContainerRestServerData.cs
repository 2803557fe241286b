/*
 * Fixed description of a master-container REST server: its container id, name and expected SSL
 * thumbprint, and whether it is reached through an OCC connector, which is the default when that
 * argument is omitted.
 */
using QuaneVex.Interfaces.Controller;


namespace QuaneVex.Client.Controller.MasterContainerNS {
  public class MasterContainerRestServerData : IRestData {
    public MasterContainerRestServerData(string containerId, string name, string sslThumbprint,
        bool isOccConnector = true) {
      this.ContainerId = containerId;
      this.Name = name;
      this.SslThumbprint = sslThumbprint;
      this.IsOccConnector = isOccConnector;
    }

    public bool IsOccConnector { get; }
    public string ContainerId { get; }
    public string Name { get; }
    public string SslThumbprint { get; }
  }
}
