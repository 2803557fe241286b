/*
 * Holds the config, queue and push base URLs. The one-argument constructor points all three at a
 * single OCC connector address, the three-argument one sets each separately, and none can change
 * afterwards.
 */
using System.Collections.Generic;
using QuaneVex.Interfaces;


namespace QuaneVex.Client.Controller.MasterContainerNS {
  public class MasterContainerRestUrls : ICloudUrls {

    public MasterContainerRestUrls(string occConnector) {
      this.Config = occConnector;
      this.Queue = occConnector;
      this.Push = occConnector;
    }

    public MasterContainerRestUrls(string config, string queue, string push) {
      this.Config = config;
      this.Queue = queue;
      this.Push = push;
    }

    public string Config {
      get;
    }

    public string Queue {
      get;
    }

    public string Push {
      get;
    }
  }
}
