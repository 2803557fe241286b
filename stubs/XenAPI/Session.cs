// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: a session
// on a host's API URL (session.login_with_password, session.get_this_host, session.logout).
namespace XenAPI
{
    public class Session
    {
        public Session(string url) { Url = url; }

        /// <summary>The API URL, e.g. http://xen01:80/.</summary>
        public string Url { get; }

        public string opaque_ref { get; private set; }

        /// <summary>The host this session is logged in to (the pool master).</summary>
        public XenRef<Host> this_host { get; private set; }

        public void login_with_password(string username, string password)
        {
            opaque_ref = (string)XmlRpc.call(Url, "session.login_with_password", username, password);
            this_host = XenRef<Host>.of((string)XmlRpc.call(Url, "session.get_this_host", opaque_ref, opaque_ref));
        }

        public void logout()
        {
            XmlRpc.call(Url, "session.logout", opaque_ref);
        }

        internal object call(string method, params string[] args)
        {
            var all = new string[args.Length + 1];
            all[0] = opaque_ref;
            args.CopyTo(all, 1);
            return XmlRpc.call(Url, method, all);
        }
    }
}
