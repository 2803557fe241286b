/*
 * Tests whether an SSH login succeeds with the configured server, username, password or key file,
 * and port, and reports the result as an execute success or failure event. action first checks the
 * parameters, then reads them, builds an SSH wrapper, connects and checks the connection state
 * before closing the session. Each failing step logs the error, fires a failure event with its own
 * message and returns early. Only a connection that reports itself as connected fires the success
 * event.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agents.Helpers.SSHWrapper;
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaneVex.Agents.SSHConnectionAgent
{
    [AgentAttribute("SSHConnectionAgent", "6E42EB9D-0E1C-4361-8D45-8453427FE30E",
    true,
    Author = "Alex Miller",
    Version = "1.0",
    CreateDate = "02.09.2011",
    Category = "Operating System")
    ]
    public class SSHConnectionAgent : GenericAgent
    {
        /// <summary>
        /// LOG4NET Logger for internal log4 calls
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SSHConnectionAgent));
        private const int DEFAULT_SSH_PORT = 22;

        #region Methods

        /// <summary>
        /// Executes the action
        /// </summary>
        public override void action()
        {
            // This returns without firing any event, so a missing server or username produces no
            // success or failure report.
            if (no_arguments())
                return;

            String serverIP = String.Empty;
            String username = String.Empty;
            String password = String.Empty;
            String keyFile = String.Empty;
            int port = DEFAULT_SSH_PORT;


            try
            {
                // With no key given, a password is required. With a key given, only the username
                // is checked, and the password may stay empty.
                if (isParameterEmpty("keyForAuthentication"))
                {
                    if (isParameterEmpty("username") || isParameterEmpty("password"))
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(
                            0, this.Guid,
                            "Please enter username and password for authentication if no key-based authentication is chosen"));
                        return;
                    }
                }
                else
                {
                    if (isParameterEmpty("username"))
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(
                            0, this.Guid,
                            "Please enter a username if you want to use key-based authentication"));
                        return;
                    }
                    // In password mode keyFile stays String.Empty and is passed to the SSH
                    // constructor as such.
                    keyFile = Parameter["keyForAuthentication"];

                    if (!File.Exists(keyFile))
                    {
                        this.FireExecuteFailedEvent(this, new ExecuteEventArgs(
                            0, this.Guid,
                            "Entered key does not exist"));
                        return;
                    }
                    // checkForRightKeyFile throws if the file cannot be read, and the catch below
                    // turns that into the "Could not read entered parameters" failure.
                    if (!checkForRightKeyFile(keyFile))
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(
                            0, this.Guid,
                            "Provided key is not in the right format. Please use an openssh private key format. You can easily convert an private key with puttyGen. Just load the private key file and use Conversion->export OpenSSH Key"));
                        return;
                    }
                }

                serverIP = Parameter["sshServer"];
                username = Parameter["username"];
                password = Parameter["password"];
                // TryParse sets port to 0 when parsing fails, so 22 is kept only when the
                // parameter is empty. For example, "abc" gives port 0 and "2222" gives 2222.
                if (!isParameterEmpty("port")) Int32.TryParse(Parameter["port"], out port);
            }
            catch (Exception ex)
            {
                log4.Error("SSH Connection parameters", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(
                        0, this.Guid,
                        "Could not read entered parameters"));
                return;
            }


            SSH ssh = null;
            try
            {
                // A constructor exception has its message passed straight into the failure event.
                ssh = new SSH(serverIP, username, password, keyFile, port, false);
            }
            catch (Exception ex)
            {
                log4.Error("SSH Connection connectionInfo", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(
                        0, this.Guid,
                        ex.Message));
                return;
            }

            bool success = false;
            try
            {
                // At this point ssh is never null, because a failed constructor has already
                // returned.
                if (ssh != null)
                {
                    success = ssh.connect();
                    // This overwrites the result of connect(), so the reported outcome depends
                    // only on the connection state after the call.
                    success = ssh.isConnected();
                }

            }
            catch (Exception ex)
            {
                log4.Error("SSH Connection connect", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(
                        0, this.Guid,
                        ex.Message));
                return;
            }
            finally
            {
                // The session is only a test of the connection, so it is closed on every path.
                ssh.DisconnectAndDispose();
            }


            // Reached only when no exception occurred, so false here means the wrapper reported no
            // connection without throwing.
            if (success)
            {
                this.FireExecuteSuccessEvent(this, new ExecuteEventArgs(
                    0, this.Guid,
                       "Successfully connected to the ssh server"));
            }
            else
            {
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(
                    0, this.Guid,
                       "Could not connect to ssh server, Unknown error"));
            }
            
        }
        #endregion


        /// <summary>
        /// Check for putty or openssh private key. We need openssh private key
        /// </summary>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        private bool checkForRightKeyFile(String keyPath)
        {
            try
            {
                // The whole file is read into memory to search for the marker text.
                using (StreamReader streamReader = new StreamReader(keyPath))
                {
                    string userKey = streamReader.ReadToEnd();
                    // Any file without the text "PuTTY" is accepted, whatever its contents. The
                    // search is case-sensitive.
                    if (userKey.Contains("PuTTY")) return false;
                    return true;
                }
            }
            catch (Exception e)
            {
                log4.Error("SSH checkKeyFile", e);
                // The original exception is logged but replaced by a generic message for the
                // caller.
                throw new Exception("Could not access provided keyfile");
            }
        }

        /// <summary>
        /// Checks whether the essential parameters server and username are missing.
        /// </summary>
        /// <returns>true if the server or the username is missing</returns>
        private bool no_arguments()
        {
            // Password and key are not checked here, because action checks them depending on the
            // authentication mode.
            return isParameterEmpty("sshServer") || isParameterEmpty("username");
        }

        /// <summary>
        /// This agent supports neither listing nor stored configurations, so both methods throw on
        /// every call.
        /// </summary>
        public override string getList(string information)
        {
            throw new NotSupportedException();
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new NotSupportedException();
        }
    }
}
