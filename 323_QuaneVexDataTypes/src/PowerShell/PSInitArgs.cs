using System.IO;
using System.Linq;

namespace QuaneVex.DataTypes.PowerShell
{
    /// <summary>
    /// How a PowerShell for an agent is opened: on this host or remote, and with which account.
    /// The container uses it to find (or kill) the shell that belongs to an agent.
    /// </summary>
    public class PSInitArgs
    {
        public string Servername { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string AuthenticationMethod { get; set; }
        public int UseRemote { get; set; }

        /// <summary>
        /// The folder the shell of these arguments takes its scripts from, once created.
        /// </summary>
        public string QueueFolder { get; private set; }

        /// <summary>
        /// The same type, host and account give the same shell name.
        /// </summary>
        public string createShellName(ShellType type)
        {
            string name = string.Join("_", type, string.IsNullOrEmpty(Servername) ? "localhost" : Servername, Domain, Username);
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        }

        public void createQueueFolder(string mainPath, ShellType type)
        {
            QueueFolder = Path.Combine(mainPath, createShellName(type));
            Directory.CreateDirectory(QueueFolder);
        }

        public void deleteQueueFolder()
        {
            if (QueueFolder != null && Directory.Exists(QueueFolder))
            {
                Directory.Delete(QueueFolder, true);
            }
        }
    }
}
