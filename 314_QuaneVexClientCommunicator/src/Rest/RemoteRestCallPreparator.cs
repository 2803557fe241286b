/*
 * Turns a possibly relative REST URL into a RestConfig holding a base URL, the remaining path and
 * whether credentials may be attached. prepare trims the input, resolves a relative path against
 * defaultHost, and splits the result at the authority. It sets addCredentials only when the
 * request host's last two labels equal those of addCredentialsHost and the base URL fits the
 * quanevex.de pattern. Empty input, a rejected scheme or a missing defaultHost returns a config
 * without url, while parse failures are logged and rethrown.
 */
using System;
using System.Text.RegularExpressions;
using log4net;

namespace QuaneVex.Client.Communicator.Rest
{
    public static class RemoteRestCallPreparator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (RemoteRestCallPreparator));

        // URL must end on a quanevex.de domain (host or subdomain)
        private static readonly Regex QuaneVexUrlRegex = new Regex(
            @"^https?://([a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)+quanevex\.de(:\d{1,5})?/?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static RestConfig prepare(string url, string defaultHost, string addCredentialsHost)
        {
            // Because the flag starts false, every early return sends the request without
            // credentials.
            RestConfig config = new RestConfig { addCredentials = false };
            if (string.IsNullOrEmpty(url))
                return config;

            url = url.Trim();

            try
            {
                // Handle relative URL by prepending default host
                Uri uri;
                // Only an absolute http or https URL skips this block; TryCreate leaves uri null
                // when the text is not absolute, and the next test relies on that.
                if (!(Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
                {
                    // Reject any URI that was parsed as absolute but uses a non-http(s) scheme.
                    // (Mono on Unix parses a path "/2/..." as an absolute file URI: that one is relative;
                    // "//host/..." names another host and is rejected.)
                    if (uri != null && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && !(url.StartsWith("/") && !url.StartsWith("//")))
                    {
                        log.Error($"Rejected URL with unsupported scheme '{uri.Scheme}'.");
                        return config;
                    }

                    // Otherwise, try to resolve as relative URL
                    if (string.IsNullOrEmpty(defaultHost))
                    {
                        log.Error("Cannot resolve relative URL: defaultHost is null or empty.");
                        return config;
                    }
                    url = new Uri(new Uri(defaultHost), url).ToString();
                    log.Info("Resolved relative URL to absolute URL.");
                }

                Uri validatedUri = new Uri(url);
                string baseUrl = validatedUri.Scheme + Uri.SchemeDelimiter + validatedUri.Authority + "/";
                config.url = validatedUri.GetLeftPart(UriPartial.Authority) + "/";
                config.path = validatedUri.ToString().Remove(0, config.url.Length);

                log.Info($"Prepared REST call with base url: {baseUrl}");

                if (string.IsNullOrEmpty(addCredentialsHost))
                {
                    // No configured host: do not add credentials.
                    config.addCredentials = false;
                }
                else
                {
                    bool hostMatches = isValidHostMatch(validatedUri, addCredentialsHost);
                    bool isValidQuaneVexUrl = IsValidQuaneVexUrl(config.url);
                    if (hostMatches && isValidQuaneVexUrl)
                    {
                        config.addCredentials = true;
                        log.Info($"Using validated URL: {baseUrl}");
                    }
                    else if (!isValidQuaneVexUrl)
                    {
                        // When both checks fail, this branch wins, so the domain error is logged
                        // instead of the host mismatch.
                        log.Error($"URL '{baseUrl}' is not a valid quanevex.de URL. Credentials will not be added.");
                    }
                    else
                    {
                        log.Warn($"URL '{baseUrl}' does not match credentials host '{addCredentialsHost}'. Credentials will not be added.");
                    }
                }

                log.Info($"Prepared REST call with url: {baseUrl} and addCredentials: {config.addCredentials}");
                return config;
            }
            catch (Exception ex)
            {
                log.Error("Error preparing REST call.", ex);
                // Rethrowing means callers never receive a half-filled config for a malformed URL
                // or defaultHost.
                throw;
            }
        }

        private static bool isValidHostMatch(Uri requestUri, string addCredentialsHost)
        {
            // Parse the configured host into a Uri
            Uri hostUri;
            if (!Uri.TryCreate(addCredentialsHost, UriKind.Absolute, out hostUri))
            {
                log.Error($"Configured addCredentialsHost '{addCredentialsHost}' is not an absolute URI. Credentials will not be added.");
                return false;
            }

            // Compare registrable domain (needed for OCC connector's dynamic custom DNS names)
            string requestDomain = GetBaseDomain(requestUri.Host);
            string hostDomain = GetBaseDomain(hostUri.Host);
            // A request host without a base domain never matches, even if the configured one also
            // has none.
            return !string.IsNullOrEmpty(requestDomain) &&
                   requestDomain.Equals(hostDomain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: a.b.quanevex.de gives quanevex.de, while localhost or an empty host gives null.
        /// </summary>
        private static string GetBaseDomain(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return null;

            string[] segments = host.Split('.');
            // If it has less than 2 segments, return null
            if (segments.Length < 2)
                return null;

            // Always return the last two segments for TLD match
            return segments[segments.Length - 2] + "." + segments[segments.Length - 1];
        }

        /// <summary>
        /// Any exception during matching is logged and counted as a non-match.
        /// </summary>
        private static bool IsValidQuaneVexUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            try
            {
                return QuaneVexUrlRegex.IsMatch(url);
            }
            catch (Exception ex)
            {
                log.Error("URL validation failed.", ex);
                return false;
            }
        }
    }
}
