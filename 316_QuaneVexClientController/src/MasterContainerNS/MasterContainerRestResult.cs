/*
 * Pairs a JSON body with an HTTP status; the one-argument constructor assumes 200 OK, and only the
 * status can change after construction.
 */
using Newtonsoft.Json.Linq;
using System.Net;

namespace QuaneVex.Client.Controller.MasterContainerNS {
  public class MasterContainerRestResult {

    public MasterContainerRestResult(JObject resultBody) :
      this(resultBody, HttpStatusCode.OK) {
    }

    public MasterContainerRestResult(JObject resultBody, HttpStatusCode httpStatus) {
      this.Body = resultBody;
      this.HttpStatus = httpStatus;
    }



    public HttpStatusCode HttpStatus { get; set; }
    public JObject Body { get; }

  }

}
