/*
 * Loads and saves a small JSON settings object, Config, in a fixed subfolder of the local
 * application data folder, using Newtonsoft.Json and logging each step through log4net.
 * ReadConfigFile makes sure the folder exists, then deserializes the file, or returns null when
 * the file is absent or any step throws. WriteConfigFile serializes the whole object over the same
 * path and reports success as a bool. SE3_CC and SE3_MAC are plain settings records declared
 * alongside.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ErrorReportV2.Classes.Config
{
  internal class Config
  {
    #region global
    /// <summary>
    /// One logger shared by all Config calls, named after the Config type.
    /// </summary>
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    #endregion
    /// <summary>
    /// String-to-string map stored in the JSON file. The initializer gives a new Config, or one
    /// read from JSON without this key, an empty dictionary instead of null.
    /// </summary>
    public Dictionary<string, string> seenNewFeatures { get; set; } = new Dictionary<string, string>();

    public static Config ReadConfigFile()
    {
      try
      {
        var path_to_user_settings = string.Format(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\quanevex-Toolkit"));
        var path = string.Format(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\quanevex-Toolkit\\quanevex-Toolkit.conf"));
        // Creating the folder on read gives a later WriteConfigFile call a directory to write
        // into.
        if (!Directory.Exists(path_to_user_settings))
        {
          log.Info("LocalAppData project directory not found, creating.");
          Directory.CreateDirectory(path_to_user_settings);
          log.Info("LocalAppData project directory created");
        }
        if (File.Exists(path))
        {
          var jsonCustomerList = File.ReadAllText(path);
          log.Info("User config file: " + jsonCustomerList);
          // A file that holds only the JSON literal null also yields null here.
          return JsonConvert.DeserializeObject<Config>(jsonCustomerList);
        }
        else
        {
          log.Info("Config file could not be found. First time use?");
          // Null means both a missing file and, through the catch, a failed read, so callers
          // cannot tell them apart by the return value.
          return null;
        }
      }
      catch (Exception ex)
      {
        log.Error("Failed to read config file: " + ex.Message);
        return null;
      }
    }

    public static bool WriteConfigFile(Config config)
    {
      try
      {
        // Formatting.None writes compact single-line JSON. A null config is written as the literal
        // null, which ReadConfigFile then returns as null.
        var jsonString = JsonConvert.SerializeObject(config, Formatting.None);
        // Replaces the whole file. Only ReadConfigFile creates the folder, so if it is missing
        // this write throws and false is returned.
        File.WriteAllText(string.Format(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\quanevex-Toolkit\\quanevex-Toolkit.conf")), jsonString, Encoding.UTF8);
        log.Info("Config file changes have been written");
        log.Info("Config: " + jsonString);
        return true;
      }
      catch (Exception ex)
      {
        log.Error("Failed to write config file: " + ex.Message);
        return false;
      }
    }

  }
      #region saved settings

    /// <summary>
    /// Plain settings record with no behaviour. Config has no property of this type, so it is not
    /// part of the file.
    /// </summary>
    public class SE3_CC
    {
      public int Customer           { get; set; }
      public Guid SecretKey         { get; set; }
      public string Name            { get; set; }
      public string Description     { get; set; }
      public int Port               { get; set; }
      public Guid ParentGuid        { get; set; }
      public string ProxyType       { get; set; }
      public string ProxyUrl        { get; set; }
      public string ProxyPort       { get; set; }
      public string ProxyDomain     { get; set; }
      public string ProxyUser       { get; set; }
      public string ProxyPassword   { get; set; }
      public Guid Guid              { get; set; }
    }

    /// <summary>
    /// Same fields as SE3_CC without ParentGuid, plus three URL strings. Like SE3_CC, Config does
    /// not store it.
    /// </summary>
    public class SE3_MAC
    {
      public int Customer           { get; set; }
      public string Name            { get; set; }
      public string Description     { get; set; }
      public int Port               { get; set; }
      public Guid SecretKey         { get; set; }
      public string ServletUrl      { get; set; }
      public string QueueUrl        { get; set; }
      public string PushUrl         { get; set; }
      public string ProxyType       { get; set; }
      public string ProxyUrl        { get; set; }
      public string ProxyPort       { get; set; }
      public string ProxyDomain     { get; set; }
      public string ProxyUser       { get; set; }
      public string ProxyPassword   { get; set; }
      public Guid Guid              { get; set; }
    }

    #endregion
}
