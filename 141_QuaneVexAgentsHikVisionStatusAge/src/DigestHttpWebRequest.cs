namespace QuaneVex.Agents.HikVisionStatusAgent
{
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// HTTP request with digest authentication (RFC 2617, MD5, qop "auth"): the body written to
    /// GetRequestStream() is kept and sent by GetResponse(uri), first without credentials, then,
    /// on 401 with a Digest challenge, again with the Authorization header answering it.
    /// </summary>
    public class DigestHttpWebRequest
    {
        private readonly string user;
        private readonly string password;
        private MemoryStream body;

        public string Method { get; set; } = "GET";
        public string ContentType { get; set; }
        public long ContentLength { get; set; }

        public DigestHttpWebRequest(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        public Stream GetRequestStream()
        {
            body = new MemoryStream();
            return body;
        }

        public WebResponse GetResponse(Uri uri)
        {
            try
            {
                return send(uri, null);
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                string challenge = resp?.Headers["WWW-Authenticate"];
                if (resp == null || resp.StatusCode != HttpStatusCode.Unauthorized || challenge == null || !challenge.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                    throw;
                resp.Close();
                return send(uri, authorization(uri, challenge));
            }
        }

        private WebResponse send(Uri uri, string auth)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = Method;
            if (ContentType != null)
                request.ContentType = ContentType;
            if (auth != null)
                request.Headers["Authorization"] = auth;
            if (body != null)
            {
                byte[] data = body.ToArray();
                request.ContentLength = data.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            return request.GetResponse();
        }

        private string authorization(Uri uri, string challenge)
        {
            string realm = param(challenge, "realm"), nonce = param(challenge, "nonce"), opaque = param(challenge, "opaque"), qop = param(challenge, "qop");
            string path = uri.PathAndQuery;
            string ha1 = md5(user + ":" + realm + ":" + password), ha2 = md5(Method + ":" + path);
            var sb = new StringBuilder();
            sb.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5", user, realm, nonce, path);
            if (qop != null)
            {
                string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16), nc = "00000001";
                sb.AppendFormat(", qop=auth, nc={0}, cnonce=\"{1}\", response=\"{2}\"", nc, cnonce, md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2));
            }
            else
                sb.AppendFormat(", response=\"{0}\"", md5(ha1 + ":" + nonce + ":" + ha2));
            if (opaque != null)
                sb.AppendFormat(", opaque=\"{0}\"", opaque);
            return sb.ToString();
        }

        private static string param(string header, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(header, @"\b" + name + @"=(?:""([^""]*)""|([^,\s]*))", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
        }

        private static string md5(string s)
        {
            using (var h = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in h.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
