/*
 * Builds loggers that share one options object, which comes from dependency injection, from a
 * caller, or from the "Logging:SELogger:Options" section of a JSON settings file or stream. The
 * relative-path factory resolves the path against the assembly directory, checks that the file
 * exists, then hands off to the absolute-path factory. The stream factory parses the same section
 * the same way.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.IO;

namespace QuaneVex.Logger
{
    /// <summary>
    /// The alias lets configuration name this provider "SELogger" in place of its full type name.
    /// </summary>
    [ProviderAlias("SELogger")]
    public class SELoggerProvider : ILoggerProvider
    {
        public readonly SELoggerOptions options;

        public SELoggerProvider(IOptions<SELoggerOptions> _options)
        {
            // Value is read once here, so later reloads of the options source do not reach this
            // provider.
            options = _options.Value;
        }
        public SELoggerProvider(SELoggerOptions _options)
        {
            options = _options;
        }

        public ILogger CreateLogger(string categoryName)
        {
            // The category name is ignored, so every category gets a logger built the same way.
            return this.CreateLogger();
        }

        public ILogger CreateLogger()
        {
            return new SELogger(this);
        }

        /// <param name="settingsFileRelativePath">Example "appsettings.json"</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FormatException"></exception>
        /// <exception cref="SELoggerException"></exception>
        public static ILogger CreateLoggerFromRelativeSettingsFilePath(string settingsFileRelativePath)
        {
            // The path must be relative, because Path.Combine returns the second argument
            // unchanged when it is rooted.
            SELoggerHelper.AssertIsRelativePath(settingsFileRelativePath);

            var assemblyDirPath = SELoggerHelper.GetInitialAssemblyDirectoryPath();

            var settingsFilePath = Path.Combine(assemblyDirPath, settingsFileRelativePath);

            // A missing file raises SELoggerException with the resolved path, rather than letting
            // File.ReadAllText fail later.
            if (!File.Exists(settingsFilePath))
            {
                throw new SELoggerException("the settings file could not be read; path: " + settingsFilePath);
            }

            return CreateLoggerFromAbsoluteSettingsFilePath(settingsFilePath);
        }

        /// <param name="fullSettingsFilePath">Escaped characters needed. Example "C://Settings//appsettings.json"</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FormatException"></exception>
        /// <exception cref="SELoggerException"></exception>
        public static ILogger CreateLoggerFromAbsoluteSettingsFilePath(string fullSettingsFilePath)
        {
            var fullSettingsFileText = File.ReadAllText(fullSettingsFilePath);

            var fullSettingsJson = JsonDocument.Parse(fullSettingsFileText).RootElement;

            // GetProperty throws KeyNotFoundException if "Logging" or "SELogger" is absent.
            var seLoggerSettingsJson = fullSettingsJson
                .GetProperty("Logging")
                .GetProperty("SELogger");

            var seLoggerOptionsJson = seLoggerSettingsJson.GetProperty("Options");

            // Deserialize returns null when the section is a JSON null. Property names match
            // case-sensitively, and the internal ShowEventID is never set from JSON.
            var seLoggerOptions = JsonSerializer.Deserialize<SELoggerOptions>(seLoggerOptionsJson) ?? throw new NullReferenceException("Logger options section is null");

            var provider = new SELoggerProvider(seLoggerOptions);

            return provider.CreateLogger();
        }

        /// <param name="jsonStream">Example "File.OpenRead("appsettings.json")"</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FormatException"></exception>
        /// <exception cref="SELoggerException"></exception>
        public static ILogger CreateLoggerFromJsonStream(Stream jsonStream)
        {
            if (jsonStream is null)
                throw new ArgumentNullException(nameof(jsonStream));

            // The document is disposed when the method returns, after the options have been read
            // into their own object.
            using var jsonDocument = JsonDocument.Parse(jsonStream);
            var fullSettingsJson = jsonDocument.RootElement;

            var seLoggerSettingsJson = fullSettingsJson
                .GetProperty("Logging")
                .GetProperty("SELogger");

            var seLoggerOptionsJson = seLoggerSettingsJson.GetProperty("Options");

            var seLoggerOptions = JsonSerializer.Deserialize<SELoggerOptions>(seLoggerOptionsJson)
                ?? throw new NullReferenceException("Logger options section is null");


            var provider = new SELoggerProvider(seLoggerOptions);
            return provider.CreateLogger();
        }

        public void Dispose()
        {
        }

    }
}
