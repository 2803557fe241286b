/*
 * Wraps WebClient so each request it builds uses Timeout, in milliseconds; the parameterless
 * constructor sets 600000, which is ten minutes.
 */
using System;
using System.Net;

namespace QuaneVex.Agents.WebsiteKeywordAgent
{
  public class TimedWebClient : WebClient
  {
    public int Timeout { get; set; }

    public TimedWebClient() : this(600000)
    {
    }

    public TimedWebClient(int timeout)
    {
      this.Timeout = timeout;
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
      var request = base.GetWebRequest(address);
      // Timeout is read each time a request is built, so changing it affects only later downloads.
      request.Timeout = this.Timeout;
      return request;
    }
  }
}
