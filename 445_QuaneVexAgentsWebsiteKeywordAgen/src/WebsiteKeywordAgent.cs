/*
 * Runs a website keyword check as an agent. execute reads the url and keyword parameters plus the
 * optional reverse, timeout and ignoreSSL ones, and hands them with the container link and a fresh
 * Result to WebsiteKeywordFuncs. That class accepts only absolute http or https URLs and fetches
 * the page through the container link, falling back to a direct HttpWebRequest when the link
 * fails, returns nothing, or, in a normal check, lacks the keyword. When no content comes back, it
 * asks the server for a status code and message and reports an error unless the status is OK;
 * otherwise it tests whether the keyword appears in the page. Each stage adds named values and
 * report lines to the same Result, and execute finally records the end state under "summary".
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace QuaneVex.Agents.WebsiteKeywordAgent
{
  [QuaneVex.DataTypes.Agents.Agent("WebsiteKeywordAgent", "8ECE059C-3151-409b-A95F-7D43AEFBB373", true,
    Author = "Alex Sample", Version = "1.0.511.0", CreateDate = "18.08.2008", Category = "Network")]
  public class WebsiteKeywordAgent : GenericAgent
  {
    #region Attributes

    /// <summary>
    /// Holds no state of its own beyond the static logger, so every call of execute can reuse it.
    /// </summary>
    private WebsiteKeywordFuncs funcs = new WebsiteKeywordFuncs();

    private static readonly log4net.ILog log4 =
      log4net.LogManager.GetLogger(typeof(WebsiteKeywordAgent));

    #endregion Attributes

    #region Methods

    /// <summary>
    /// Returns state Unknown without touching the network when url or keyword is missing. Reading
    /// the optional flags never fails the run. Any exception from the check turns the result into
    /// Error with a fixed message.
    /// </summary>
    public override Result execute()
    {
      Result result = new Result("main", 100, Guid);

      if (no_arguments())
      {
        result.State = ResultState.Unknown;
        return result;
      }

      try
      {
        string keyword = Parameter["keyword"];
        String website = Parameter["url"];
        int timeout = 0;
        bool reverse = false;
        try
        {
          // TryParse writes false into reverse when the text is not a boolean, so a value like
          // "yes" runs a normal check.
          if (!(isParameterEmpty("reverse")))
            bool.TryParse(Parameter["reverse"], out reverse);
        }
        catch (Exception)
        {
          //  do nothing; don't have to log as false is standard
        }
        try
        {
          // A value that is not an integer, such as "5s", leaves timeout at 0.
          if (!(isParameterEmpty("timeout")))
            int.TryParse(Parameter["timeout"], out timeout);
        }
        catch (Exception)
        {
          //  do nothing; don't have to log as 0 is standard
        }
        bool ignoreSSL = false;
        try
        {
          if (!(isParameterEmpty("ignoreSSL")))
            bool.TryParse(Parameter["ignoreSSL"], out ignoreSSL);
        }
        catch (Exception)
        {
          //  do nothing; don't have to log as false is standard
        }

        // The returned Result replaces the local one, and funcs sets result.Message from its own
        // report.
        result = funcs.getWebsiteKeywordInfo(website, keyword, reverse, timeout, ignoreSSL, ContainerLink, result);
      }
      catch (Exception e)
      {
        log4.Error("Website Keyword funcs, init process", e);
        result.State = ResultState.Error;
        result.addValue("unknownInitError", new ResultValue(ResultState.Error));

        result.Message = "Initialisation of our website keyword check has failed";
      }
      // Added after both the success and the failure path, so it mirrors whatever State the run
      // ended with.
      result.addValue("summary", new ResultValue(result.State));

      return result;
    }

    public override string getList(string information)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <returns> false when url and keyword were given </returns>
    public bool no_arguments()
    {
      if (isParameterEmpty("url") || isParameterEmpty("keyword"))
        return true;
      else
        return false;
    }

    public override List<AgentConfiguration> getConfigurations()
    {
      throw new Exception("The method or operation is not implemented.");
    }

    #endregion Methods
  }

  /// <summary>
  /// Does the fetch and the keyword test; every method builds its own web requests per call and
  /// shares only the static logger.
  /// </summary>
  public class WebsiteKeywordFuncs
  {
    #region Attributes

    /// <summary>
    /// Logs under the agent's type, so messages from both classes go to one logger.
    /// </summary>
    private static readonly log4net.ILog log4 =
      log4net.LogManager.GetLogger(typeof(WebsiteKeywordAgent));

    #endregion Attributes

    #region Operations

    /// <summary>
    /// Each later stage runs only while result.State is still OK, so the first error stops the
    /// remaining checks. The report built in message is written to result.Message at the end in
    /// every case, including after an unexpected exception.
    /// </summary>
    public Result getWebsiteKeywordInfo(String website, String keyword, bool reverse,
      int timeout, bool ignoreSSL, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
    {
      StringBuilder message = new StringBuilder();
      message.AppendLine("Website Keyword Information");
      message.AppendLine("-------------------------------------------------------");

      try
      {
        // Found starts at 1 for a reverse check and 0 otherwise; when an early error stops the
        // run, Found keeps this starting value.
        if (result.MeasurementValues == null)
        {
          if (reverse)
            result.MeasurementValues = new MeasurementValues(1, MeasurementUnit.Boolean);
          else
            result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.Boolean);
        }

        if (!(isValidURI(website)))
        {
          message.AppendLine("--ERROR: The entered website is not a valid uri!");
          result.State = ResultState.Error;
          result.addValue("uriErr", new ResultValue(ResultState.Error));
        }
        else
        {
          string cnt = String.Empty;

          try
          {
            if (link != null)
            {
              try
              {
                // The container link is tried first; its content is dropped and the page fetched
                // directly when it is empty, or when a normal check does not find the keyword in
                // it.
                cnt = link.sendHttpMessage(new DataTypes.HttpRequest(website));

                if (String.IsNullOrEmpty(cnt) || doAnotherKeywordCheck(cnt, keyword, reverse))
                  cnt = getHTMLCode(website, ignoreSSL);
              }
              catch (Exception req)
              {
                log4.Debug("Failed via ContainerLink", req);
                cnt = getHTMLCode(website, ignoreSSL);
              }
            }
            else
              cnt = getHTMLCode(website, ignoreSSL);
          }
          catch (WebException webEx)
          {
            result.State = ResultState.Error;
            log4.Error("Website webEx during sendHTTPMessage: " + webEx);
            message.AppendLine("--ERROR: Website not reachable. Please make sure, that the URL is entered correctly!");
            message.AppendLine("-------Reason: " + webEx.Message);

            var urlErr = new ResultValue(ResultState.Error);
            urlErr.addValue("reason", webEx.Message);
            result.addValue("webErr", urlErr);
          }
          catch (Exception)
          {
            // Waits 20 seconds and retries once the same way; an exception from this retry is not
            // caught here and ends in the outer handler as unknownError.
            System.Threading.Thread.Sleep(20000);

            if (link != null)
              cnt = link.sendHttpMessage(new DataTypes.HttpRequest(website));
            else
              cnt = getHTMLCode(website, ignoreSSL);
          }

          if (result.State == ResultState.OK)
          {
            string statCode = String.Empty;

            // Empty content costs a second request just to learn the status code.
            if (String.IsNullOrEmpty(cnt))
            {
              statCode = getHTTPStatcode(website, ignoreSSL);
              log4.Debug("Statcode found: " + statCode);
            }

            var urlInfo = new ResultValue(ResultState.Info);
            urlInfo.addValue("url", website);
            result.addValue("urlInfo", urlInfo);

            if (String.IsNullOrEmpty(cnt))
            {
              // On success getHTTPStatcode returns the enum name, so a 200 response gives "OK";
              // "200" covers a code parsed from an exception message. Anything else, including an
              // empty string, is reported as a website error with Found set to 0.
              if (!statCode.Equals("OK") && !statCode.Equals("200"))
              {
                if (String.IsNullOrEmpty(statCode))
                {
                  log4.Debug("Could not read statuscode, setting \"unknown\"");
                  statCode = "Unknown";
                }
                else
                  log4.Debug("Statuscode found: " + statCode);

                string statMsg = String.Empty;

                try
                {
                  // A third request; its text is the status name on success or the exception
                  // message on failure.
                  statMsg = getHTTPStatMsg(website, ignoreSSL);
                }
                catch
                {
                  statMsg = String.Empty;
                }

                if (String.IsNullOrEmpty(statMsg))
                  statMsg = "Unknown response from website";

                ResultValue statErr = null;

                result.State = ResultState.Error;
                statErr = new ResultValue(ResultState.Error);
                statErr.addValue("statCode", statCode);
                statErr.addValue("statMsg", statMsg);
                result.addValue("statErr", statErr);
                result.MeasurementValues.setValue("Found", 0);
                message.AppendLine("--ERROR: Website responded an errorcode: \"" + statCode + "\": " + statMsg);
              }
              else
                cnt = String.Empty;
            }

            //  an empty page that answered OK goes through the keyword check like any other page
            if (result.State == ResultState.OK)
            {
              ResultValue kwResult = null;

              // With reverse set the outcome flips: finding the keyword is the error. In both
              // modes Found is 1 exactly when the keyword is present.
              if (reverse)
              {
                // Contains is an ordinal, case-sensitive match, so the keyword "Login" does not
                // match "login" in the page.
                if (cnt.Contains(keyword))
                {
                  result.State = ResultState.Error;

                  kwResult = new ResultValue(ResultState.Error);
                  kwResult.addValue("keyword", keyword);
                  result.addValue("keyFound", kwResult);
                  result.MeasurementValues.setValue("Found", 1);
                  message.AppendLine("--ERROR: The given keyword was found on the website");
                }
                else
                {
                  kwResult = new ResultValue(ResultState.OK);
                  kwResult.addValue("keyword", keyword);
                  result.addValue("keyNotFound", kwResult);
                  result.MeasurementValues.setValue("Found", 0);
                  message.AppendLine("--OK: The given keyword was not found on the website");
                }
              }
              else
              {
                if (cnt.Contains(keyword))
                {
                  kwResult = new ResultValue(ResultState.OK);
                  kwResult.addValue("keyword", keyword);
                  result.addValue("keyFound", kwResult);
                  result.MeasurementValues.setValue("Found", 1);
                  message.AppendLine("--OK: The given keyword was found on the website");
                }
                else
                {
                  result.State = ResultState.Error;

                  kwResult = new ResultValue(ResultState.Error);
                  kwResult.addValue("keyword", keyword);
                  result.addValue("keyNotFound", kwResult);
                  result.MeasurementValues.setValue("Found", 0);
                  message.AppendLine("--ERROR: The given keyword was not found on the website");
                }
              }

              // Only adds an Info value and a note; State is left unchanged.
              if (cnt.Contains("<noscript>") || cnt.Contains("<script"))
              {
                message.AppendLine("--Information: There is a script-tag in the webcode, probably not all changes can be detected!");
                result.addValue("scriptTagFound", new ResultValue(ResultState.Info));
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // message keeps the lines written before the failure, followed by this one.
        log4.Error("Website Keyword funcs, exec process", e);
        result.State = ResultState.Error;
        result.addValue("unknownError", new ResultValue(ResultState.Error));
        message.AppendLine("An unknown error occured during the execution of our website keyword check!");
      }

      result.Message = message.ToString();

      return result;
    }

    private bool isValidURI(String uriRAW)
    {
      bool result = true;

      Uri uri = null;

      // A relative or unparsable string fails TryCreate; any scheme other than http or https fails
      // the second test.
      if (!Uri.TryCreate(uriRAW, UriKind.Absolute, out uri) || uri == null)
        result = false;
      else if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        result = false;

      return result;
    }

    //  only works if it's NOT a reverse check
    private bool doAnotherKeywordCheck(string cnt, string keyword, bool reverse)
    {
      bool result = false;

      // True only for a normal check whose content lacks the keyword; a reverse check never asks
      // for a direct fetch.
      if (!reverse && !cnt.Contains(keyword))
        result = true;

      return result;
    }

    /// <summary>
    /// Returns the body as text or an empty string; every exception is caught inside.
    /// </summary>
    private string getHTMLCode(String website, bool ignoreSSL)
    {
      string result = string.Empty;

      try
      {
        var httpWebRequest = (HttpWebRequest)WebRequest.Create(website);
        httpWebRequest.UserAgent = "Mozilla/5.0 (Linux; U; Android 2.2; en-us; Nexus One Build/FRF91) AppleWebKit/533.1 (KHTML, like Gecko) Version/4.0 Mobile Safari/533.1";

        if (ignoreSSL)
        {
          // Adds TLS 1.0 to 1.2 to the process-wide ServicePointManager setting, which stays in
          // effect for later requests, and accepts any server certificate for this request only.
          ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

          httpWebRequest.ServerCertificateValidationCallback =
            (sender, cert, chain, sslPolicyErrors) => true;
        }

        using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
        using (var streamReader = new StreamReader(response.GetResponseStream()))
          result = streamReader.ReadToEnd().ToString();
      }
      catch (WebException webEx)
      {
        // A 500 response still has its body read and returned as content, so a keyword on that
        // error page can be found; any other failure yields an empty string.
        if (webEx.Status == WebExceptionStatus.ProtocolError)
        {
          using (var response = (HttpWebResponse)webEx.Response)
            if (response.StatusCode == HttpStatusCode.InternalServerError)
              using (var streamReader = new StreamReader(response.GetResponseStream()))
                result = streamReader.ReadToEnd().ToString();
        }
      }
      catch (Exception e)
      {
        log4.Debug("Error getting website content", e);
      }

      return result;
    }

    /// <summary>
    /// Returns the HttpStatusCode name, such as "OK", when the request succeeds.
    /// </summary>
    public string getHTTPStatcode(string website, bool ignoreSSL)
    {
      string result = string.Empty;

      var http = (HttpWebRequest)WebRequest.Create(website);

      try
      {
        if (ignoreSSL)
        {
          ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

          http.ServerCertificateValidationCallback =
            (sender, cert, chain, sslPolicyErrors) => true;
        }

        using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
          result = response.StatusCode.ToString();
      }
      catch (Exception e)
      {
        try
        {
          // Takes the three characters after the first "(" in the exception message, so "(404) Not
          // Found." gives "404". Without a "(" IndexOf returns -1 and the first three characters
          // of the message are taken; the next check maps two such values to "error". A message
          // too short for Substring throws and leaves result empty.
          result = e.Message.Substring(e.Message.IndexOf("(") + 1, 3);
          log4.Debug("HTTPStatuscode after retry: " + e.Message.ToString());

          if (result.Equals("Der") || result.Equals("Die"))
            result = "error";
        }
        catch
        {
          //do nothing
        }
      }

      return result;
    }

    /// <summary>
    /// Works like getHTTPStatcode but returns the full exception message on failure instead of a
    /// parsed code.
    /// </summary>
    public string getHTTPStatMsg(string website, bool ignoreSSL)
    {
      string result = string.Empty;

      var http = (HttpWebRequest)WebRequest.Create(website);

      try
      {
        if (ignoreSSL)
        {
          ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

          http.ServerCertificateValidationCallback =
            (sender, cert, chain, sslPolicyErrors) => true;
        }

        using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
          result = response.StatusCode.ToString();
      }
      catch (Exception e)
      {
        try
        {
          result = e.Message;
        }
        catch
        {
          //do nothing
        }
      }

      return result;
    }

    #endregion Operations
  }
}
