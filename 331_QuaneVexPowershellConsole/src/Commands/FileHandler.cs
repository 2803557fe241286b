/*
 * Moves file contents between the server and the machine running the shell as base64 inside JSON:
 * save writes an uploaded file, while edit and download read a file and send it back with
 * FILE_EDIT or FILE_DOWNLOAD. Each public method resolves a full path and then runs its private
 * handler directly or, when credentials were given, inside Impersonation.RunAsUser with an
 * interactive logon. Relative paths are resolved against the executor's CurrentPath, and failures
 * are caught and reported to the channel as the matching fail command with the exception message.
 */
using log4net;
using Newtonsoft.Json.Linq;
using SimpleImpersonation;
using System;
using System.IO;

namespace QuaneVex.Powershell.Console.Commands
{
    public class FileHandler
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FileHandler));

        private IPowershellExecutor executor;
        private ICommunicatonChannel channel;
        /// <summary>
        /// Null means file access runs as the process's own account; otherwise every handler runs
        /// under these credentials.
        /// </summary>
        private UserCredentials credentials;

        /// <summary>
        /// create a file handler
        /// </summary>
        /// <param name="executor"></param>
        /// <param name="channel"></param>
        /// <param name="credentials"></param>
        internal FileHandler(IPowershellExecutor executor, ICommunicatonChannel channel, UserCredentials credentials)
        {
            this.executor = executor;
            this.channel = channel;
            this.credentials = credentials;
        }

        private void saveHandler(string content, string fullFileName)
        {
            // Throws on invalid base64 or on a missing content field, and save catches both; an
            // existing file is overwritten.
            byte[] contentBytes = Convert.FromBase64String(content);
            File.WriteAllBytes(fullFileName, contentBytes);
            channel.sendCommand(TerminalCommands.FILE_UPLOAD_COMPLETE);
        }

        /// <summary>
        /// save a file in utf8 encoding
        /// </summary>
        /// <param name="payload"></param>
        public void save(string payload)
        {
            try
            {
                JObject requestPayload = JObject.Parse(payload);
                string fileName = requestPayload.Value<string>("name");
                // Surrounding quotes are stripped, so "'report.txt'" becomes report.txt; a missing
                // name field leaves null, which throws here into the catch.
                fileName = fileName.Trim('\'', '"');
                string path = requestPayload.Value<string>("path");
                string content = requestPayload.Value<string>("content");
                // Without a path field the file lands in the runspace's current directory.
                if (path == null ) {
                    path = executor.CurrentPath;
                }

                // If fileName is itself rooted, Path.Combine returns it unchanged and path is
                // ignored.
                string fullFileName = Path.Combine(path, fileName);
                if (credentials == null)
                {
                    saveHandler(content, fullFileName);
                }
                else
                {
                    Impersonation.RunAsUser(credentials, LogonType.Interactive, ()=>
                    {
                        saveHandler(content, fullFileName);
                    });
                }
                    
            }
            catch (Exception ex)
            {
                channel.sendCommand(TerminalCommands.FILE_UPLOAD_FAIL, ex.Message);
            }
        }

        private void editHandler(string fullFileName)
        {
            byte[] rawFileContent = File.ReadAllBytes(fullFileName);
            string fileContent = Convert.ToBase64String(rawFileContent);

            JObject payload = new JObject();
            // Uses the same path, name and content keys that save reads.
            payload.Add("path", Path.GetDirectoryName(fullFileName));
            payload.Add("name", Path.GetFileName(fullFileName));
            payload.Add("content", fileContent);

            channel.sendCommand(TerminalCommands.FILE_EDIT, payload.ToString());
        }

        /// <summary>
        /// edit a file which is sent back to server
        /// </summary>
        /// <param name="payload"></param>
        internal void edit(string payload)
        {
            try
            {
                // Drops the first five characters of the payload, and the rest, with quotes
                // trimmed, is the path relative to CurrentPath; a payload shorter than five
                // characters throws into the catch.
                string relativePath = payload.Substring(5);
                relativePath = relativePath.Trim('\'', '"');

                string fullFileName = Path.Combine(executor.CurrentPath, relativePath);

                if (credentials == null)
                {
                    editHandler(fullFileName);
                }
                else
                {
                    Impersonation.RunAsUser(credentials, LogonType.Interactive, () =>
                    {
                        editHandler(fullFileName);
                    });
                }
            }
            catch (Exception ex)
            {
                // The terminal shows the full exception text, while the fail command carries only
                // the message.
                channel.sendTextLine("Cannot open file");
                channel.sendTextLine(ex.ToString());
                channel.sendCommand(TerminalCommands.FILE_EDIT_FAIL, ex.Message);
            }
        }

        private void downloadHandler(string fullFileName)
        {
            string fileContent;
            // FileShare.ReadWrite lets the read succeed while another process holds the file open
            // for writing, which File.ReadAllBytes in editHandler does not allow.
            using (BinaryReader file = new BinaryReader(new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The length comes from FileInfo and is cast to Int32 for ReadBytes, which returns
                // fewer bytes if the stream ends first.
                long fileLength = new FileInfo(fullFileName).Length;
                var bytes = file.ReadBytes((Int32)fileLength);
                fileContent = Convert.ToBase64String(bytes);
            }

            JObject payload = new JObject();
            payload.Add("path", Path.GetDirectoryName(fullFileName));
            payload.Add("name", Path.GetFileName(fullFileName));
            payload.Add("content", fileContent);

            channel.sendCommand(TerminalCommands.FILE_DOWNLOAD, payload.ToString());
        }

        /// <summary>
        /// download a file - ot triggers the browser to download the file
        /// </summary>
        /// <param name="payload"></param>
        internal void download(string payload)
        {
            try
            {
                // Same scheme as edit, but skips the first nine characters.
                string relativePath = payload.Substring(9);
                relativePath = relativePath.Trim('\'', '"');

                string fullFileName = Path.Combine(executor.CurrentPath, relativePath);

                if (credentials == null)
                {
                    downloadHandler(fullFileName);
                }
                else
                {
                    Impersonation.RunAsUser(credentials, LogonType.Interactive, () =>
                    {
                        downloadHandler(fullFileName);
                    });
                }
            }
            catch (Exception ex)
            {
                channel.sendTextLine("Cannot open file");
                channel.sendTextLine(ex.ToString());
                channel.sendCommand(TerminalCommands.FILE_DOWNLOAD_FAIL, ex.Message);
            }
        }
    }
}
