/*
 * check runs for every REST request from the Nancy BeforeRequest hook. It filters the source
 * address first and answers 403 to a disallowed source, then validates the container signature
 * headers. A valid signature is stored in the request's Items, so route handlers can ask isSigned
 * later in the same request. RestAuthMode decides whether an unsigned request gets a 401, is only
 * logged or passes silently. A null result lets the request continue.
 */
using log4net;
using Nancy;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer
{
    // Inbound access control for the REST server:
    //  - the source address is filtered against the configured allowlist. Loopback and private
    //    networks are always accepted.
    //  - the request is validated against the container signature, enforced depending on restAuthMode.
    public static class RestAccessFilter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RestAccessFilter));

        // paths which never need a signature
        private static readonly string[] UNSIGNED_PATHS = {
            "/update",
            "/2/update",
            "/state",
            "/mastercontainerns/httpserver/assets"
        };

        /// <summary>
        /// checkSignature stores true under this key in ctx.Items; isSigned reads it back.
        /// </summary>
        public const string SIGNED_ITEM_KEY = "RESTACCESSFILTER_SIGNED";
        // paths which have to be signed in restAuthMode=critical
        private static readonly string[] CRITICAL_PATH_SUFFIXES = {
            "/restmessage",
            "/httpmessage"
        };

        /// <summary>
        /// Shared by all requests; null until configure runs.
        /// </summary>
        private static MasterContainerProperties properties;

        public static void configure(MasterContainerProperties props) {
            properties = props;
        }

        public static Response check(NancyContext ctx) {
            MasterContainerProperties props = properties;
            // With no properties configured, both the source filter and the signature check are
            // skipped.
            if (props == null || ctx == null || ctx.Request == null) {
                return null;
            }

            string remoteAddress = ctx.Request.UserHostAddress;
            if (!isAllowedSource(props.RestIpWhitelist, remoteAddress)) {
                log.WarnFormat("rejected {0} {1} by {2}: source is not in restIpWhitelist", ctx.Request.Method, ctx.Request.Path, remoteAddress);
                return new Response { StatusCode = HttpStatusCode.Forbidden };
            }

            return checkSignature(props, ctx, remoteAddress);
        }

        // requests which passed the container signature validation.
        public static bool isSigned(NancyContext ctx) {
            // Also false when checkSignature never set the item, e.g. for unsigned paths, which
            // return before any header is read.
            if (ctx == null || ctx.Items == null) {
                return false;
            }

            object value;
            return ctx.Items.TryGetValue(SIGNED_ITEM_KEY, out value) && value is bool && (bool)value;
        }

        private static Response checkSignature(MasterContainerProperties props, NancyContext ctx, string remoteAddress) {
            // Unsigned paths pass in every RestAuthMode and never get the signed item, even with
            // valid headers.
            if (isUnsignedPath(ctx.Request.Path)) {
                return null;
            }

            bool accepted;
            try {
                RequestHeaders headers = ctx.Request.Headers;
                // A missing header arrives as an empty string (see firstHeader); the customer
                // number and secret key come from the properties.
                accepted = ContainerSignature.isValid(
                    firstHeader(headers, "X-SE-Auth-Customer"),
                    firstHeader(headers, "X-SE-Auth-Container"),
                    firstHeader(headers, "X-SE-Auth-Time"),
                    firstHeader(headers, "X-SE-Auth-Nonce"),
                    firstHeader(headers, "X-SE-Auth-Signature"),
                    props.CustomerNr, props.SecretKey);
            } catch (Exception ex) {
                // An exception counts as an invalid signature, and the mode below still decides,
                // so in enforce mode this ends in 401.
                log.Error("could not verify container signature, treating the request as unsigned", ex);
                accepted = false;
            }

            if (accepted) {
                ctx.Items[SIGNED_ITEM_KEY] = true;
                return null;
            }

            // Trace: an unsigned request to /2/container/7/restmessage passes in off but gets 401
            // in critical and enforce; an unsigned request to /2/container/7/proxydata passes in
            // critical with only the warning below.
            if (props.RestAuthMode == RestAuthMode.off) {
                return null;
            }

            bool rejected = props.RestAuthMode == RestAuthMode.enforce
                || (props.RestAuthMode == RestAuthMode.critical && isCriticalPath(ctx.Request.Path));

            if (rejected) {
                log.WarnFormat("rejected {0} {1} by {2}: no valid container signature", ctx.Request.Method, ctx.Request.Path, remoteAddress);
                return new Response { StatusCode = HttpStatusCode.Unauthorized };
            }

            log.WarnFormat("unsigned request {0} {1} by {2}, would be rejected in enforce mode", ctx.Request.Method, ctx.Request.Path, remoteAddress);
            return null;
        }

        private static bool isCriticalPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
            // Trailing slashes are trimmed and case is ignored before the suffix test, so
            // '/X/RestMessage/' becomes '/x/restmessage' and matches.
            string normalized = path.TrimEnd('/').ToLowerInvariant();
            return CRITICAL_PATH_SUFFIXES.Any(suffix => normalized.EndsWith(suffix, StringComparison.Ordinal));
        }

        private static string firstHeader(RequestHeaders headers, string name) {
            if (headers == null) {
                return string.Empty;
            }
            var values = headers[name];
            if (values == null) {
                return string.Empty;
            }
            // Only the first value of a repeated header is used.
            return values.FirstOrDefault() ?? string.Empty;
        }

        private static bool isUnsignedPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return true;
            }
            // A prefix test on the lowercased path, so '/State/x' and '/update/app.zip' are
            // unsigned; an empty path and the root '/' are unsigned too.
            string normalized = path.ToLowerInvariant();
            if (normalized == "/") {
                return true;
            }
            return UNSIGNED_PATHS.Any(p => normalized.StartsWith(p, StringComparison.Ordinal));
        }

        public static bool isAllowedSource(string whitelist, string remoteAddress) {
            // Order matters: unparseable addresses, loopback and private ranges are accepted
            // before the allowlist is consulted, so the allowlist only limits other addresses.
            IPAddress ip = IpWhitelist.parseAddress(remoteAddress);
            if (ip == null) {
                // can not decide - never lock a container out due to a parsing problem
                log.WarnFormat("could not parse source address '{0}', allowing the request", remoteAddress);
                return true;
            }

            if (IPAddress.IsLoopback(ip)) {
                return true;
            }

            if (IsPrivateIp(ip)) {
                return true;
            }

            // A blank allowlist rejects every address that reaches this line.
            return !string.IsNullOrWhiteSpace(whitelist) && IpWhitelist.matches(whitelist, ip);
        }

        // Whether the address belongs to a network which is never reachable from outside the local one
        private static bool IsPrivateIp(IPAddress ip) {
            if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) {
                return false;
            }

            // IPv4 peers may be reported mapped onto the IPv6 space (::ffff:a.b.c.d) - unmap them,
            // so the IPv4 ranges apply to the embedded address
            if (ip.IsIPv4MappedToIPv6) {
                ip = ip.MapToIPv4();
            }

            if (ip.AddressFamily == AddressFamily.InterNetwork) {
                byte[] bytes = ip.GetAddressBytes();
                if (bytes[0] == 10) {               // 10.0.0.0/8
                    return true;
                }
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) {   // 172.16.0.0/12
                    return true;
                }
                if (bytes[0] == 192 && bytes[1] == 168) {   // 192.168.0.0/16
                    return true;
                }
            }

            if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
                byte[] bytes = ip.GetAddressBytes();
                // The mask keeps all but the lowest bit, so first bytes 0xfc and 0xfd match; the
                // link-local test keeps the top two bits of bytes[1], so fe80 through febf match.
                if ((bytes[0] & 0xfe) == 0xfc) {    // fc00::/7 - unique local
                    return true;
                }
                if (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80) {   // fe80::/10 - link local
                    return true;
                }
            }

            return false;
        }
    }
}
