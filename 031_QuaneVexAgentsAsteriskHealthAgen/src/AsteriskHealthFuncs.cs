/*
 * Talks to the Asterisk Manager Interface through AsterNET to judge the server's health and to
 * list SIP peers. getAsteriskHealth first proves the credentials with testLogin on a throwaway
 * connection. It then opens a second connection and runs up to four checks in order: channels,
 * monitored SIP peers, DAHDI hardware and realtime MySQL. Each check sits in its own try block, so
 * one failing check marks the shared AgentResult as an error without stopping the rest, and each
 * appends readable lines to its message. getSIPPeers follows the same test-then-connect pattern,
 * while sendAMICommand speaks the manager protocol directly over a TCP socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes;
using AsterNET.Manager;
using AsterNET.Manager.Action;
using AsterNET.Manager.Response;
using QuaneVex.DataTypes.Agents;
using AsterNET.Manager.Event;
using QuaneVex.DataTypes.Enums;
using log4net;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.AsteriskHealthAgent
{
    /// <summary>
    /// Manager connections are opened and logged off inside each call rather than kept between
    /// calls.
    /// </summary>
    class AsteriskHealthFuncs
    {
        private CommandResponse oneTimeBuffer;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AsteriskHealthFuncs));

        /// <summary>
        /// Returns a result whose message starts with a header and whose MValues is never null. If
        /// testLogin fails or throws, only the login error is added and no checks run. disableDahdi
        /// and disableMySql skip those checks, and an empty monitoredPeers skips the SIP peer
        /// check. A connection or login failure on the second connection lands in the outer catch,
        /// which reports all information as unavailable.
        /// </summary>
        public AgentResult getAsteriskHealth(string ip, string username, string password, int port, List<String> monitoredPeers, bool disableDahdi, bool disableMySql)
        {
            AgentResult result = new AgentResult();
            result.MValues = new MeasurementValues(MeasurementUnit.Raw);


            try
            {
                result.Message.AppendLine("Asterisk Overview");
                result.Message.AppendLine("------------------------------------");




                if (!testLogin(ip, username, password, port))
                {
                    result.Message.AppendLine("Login to Asterisk failed.Please check IP, username, password and port!");
                    result.IsError = true;
                }
            }
            catch (Exception ex)
            {
                log4.Error("Asterisk login funcs", ex);
                result.Message.AppendLine("Login to Asterisk failed.Please check IP, username, password and port!");
                result.IsError = true;
            }

            // Once testLogin has passed, a fresh connection is opened here, so a healthy run logs
            // in to the server twice.
            if (!result.IsError)
            {
                ManagerConnection m = null;
                try
                {
                    m = new ManagerConnection(ip, port, username, password);
                    m.Login();

                    //Check Channels
                    try
                    {
                        CommandResponse rsp = null;
                        ManagerResponse mrsp = null;
                        bool isFine = true;
                        try
                        {
                            // Each request waits at most 15 seconds. The cast assumes the reply to
                            // a CommandAction is a CommandResponse and throws otherwise, which
                            // counts as a failed attempt.
                            mrsp = m.SendAction(new CommandAction("core show channels"), 15*1000);
                            rsp = (CommandResponse)mrsp;
                        }
                        catch(Exception ex)
                        {
                                log4.Error("Caught message from asterisk, try again: " + (mrsp != null ? mrsp.Message : ex.Message));
                                log4.Error("Exception caught: ",ex);
                                // Makes one retry after a ten-second pause. If that also fails,
                                // the channel section is skipped with only a log entry, and
                                // IsError is not set.
                                Thread.Sleep(10 * 1000);
                                try
                                {
                                    mrsp=m.SendAction(new CommandAction("core show channels"), 15 * 1000);
                                    rsp = (CommandResponse)mrsp;
                                }
                                catch(Exception exc)
                                {
                                    log4.Error("Caught message from asterisk, try again: " + (mrsp != null ? mrsp.Message : exc.Message));
                                    log4.Error("Exception caught: ",exc);
                                    isFine = false;
                                }
                        }

                        if (isFine)
                        {
                            List<AsteriskChannel> channelList = new List<AsteriskChannel>();

                            // -1 marks a count whose summary line never appeared, so that count is
                            // left out of the report.
                            int activeChannels = -1;
                            int activeCalls = -1;
                            int processedCalls = -1;

                            List<string> responseList = rsp.Result.ToList<string>();

                            foreach (string item in responseList)
                            {
                                log4.Debug("Channel rsp: " + item);
                                // Skips the column header row and the end marker of the command
                                // output.
                                if (item.Contains("Application(Data)"))
                                    continue;
                                if (item.Contains("--END COMMAND--"))
                                    continue;

                                // Plural forms are tested first because the singular text is
                                // contained in them. For "3 active channels", removing "active
                                // channel" would leave "3 s" and Int32.Parse would throw, while
                                // removing the plural leaves "3".
                                if (item.Contains("active channels"))
                                {
                                    activeChannels = Int32.Parse(item.Replace("active channels", "").Trim());
                                }
                                else if (item.Contains("active channel"))
                                {
                                    activeChannels = Int32.Parse(item.Replace("active channel", "").Trim());
                                }
                                else if (item.Contains("active calls"))
                                {
                                    activeCalls = Int32.Parse(item.Replace("active calls", "").Trim());
                                }
                                else if (item.Contains("active call"))
                                {
                                    activeCalls = Int32.Parse(item.Replace("active call", "").Trim());
                                }
                                else if (item.Contains("calls processed"))
                                {
                                    processedCalls = Int32.Parse(item.Replace("calls processed", "").Trim());
                                }
                                else if (item.Contains("call processed"))
                                {
                                    processedCalls = Int32.Parse(item.Replace("call processed", "").Trim());
                                }
                                else
                                {
                                    // Any other line is taken as a channel row: split on spaces,
                                    // the first token is the name and the third is the state.
                                    // Tokens [SIP/100-01, ctx, Up, ...] give name SIP/100-01 and
                                    // state Up. A line with fewer than three tokens throws here,
                                    // and the section's catch turns that into an unavailable
                                    // channel report plus an error.
                                    string[] splitString = item.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                    AsteriskChannel channel = new AsteriskChannel();
                                    channel.ChannelName = splitString[0].Trim();
                                    channel.ChannelState = splitString[2].Trim();

                                    // Contains compares references here, since AsteriskChannel has
                                    // no Equals, so each parsed row is added.
                                    if (!channelList.Contains(channel))
                                    {
                                        channelList.Add(channel);
                                    }


                                }
                            }

                            result.Message.AppendLine("Channel information: ");
                            if (channelList.Count > 0)
                            {
                                    bool isErr = false;
                                    foreach (AsteriskChannel c in channelList)
                                    {
                                        // States outside this set produce only an INFO line and do
                                        // not change IsError.
                                        if (c.ChannelState != "Up" && c.ChannelState != "Ringing" && c.ChannelState != "Dialing" && c.ChannelState != "Ring" && c.ChannelState != "Rsrvd")
                                        {
                                            result.Message.AppendLine("  INFO: Channel " + c.ChannelName + " is in state: " + c.ChannelState);
                                        }
                                    }
                                    if (!isErr)
                                    {
                                        result.Message.AppendLine("  OK: All channels are up!");
                                    }
                            }

                            // Only active channels and active calls become measurement values;
                            // processed calls appear in the message only.
                            if (activeChannels != -1)
                            {
                                result.Message.AppendLine("  Active channels: " + activeChannels);
                                result.MValues.setValue("Active channels", activeChannels);
                            }
                            if (activeCalls != -1)
                            {
                                result.Message.AppendLine("  Active calls: " + activeCalls);
                                result.MValues.setValue("Active calls", activeCalls);
                            }
                            if (processedCalls != -1)
                            {
                                result.Message.AppendLine("  Calls processed(since last restart) : " + processedCalls);
                            }

                            
                            
                            
                        }
                        else
                            log4.Error("Channel info not available. Is in internal review. ");
                        

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Asterisk funcs, channel Info", ex);
                        result.IsError = true;
                        result.Message.AppendLine("Channel information: Unavailable");
                       
                    }


                    //Sip Peer Info
                    try
                    {

                        // Skipped unless the caller named peers to watch.
                        if (monitoredPeers.Count != 0)
                        {
                            result.Message.AppendLine("");


                            // Collects the events produced by the SIP peers request, waiting up to
                            // 15 seconds.
                            ResponseEvents listEvents = m.SendEventGeneratingAction(new SIPPeersAction(), 15*1000);
                        

                            result.Message.AppendLine("SIP Peer information: ");
                            foreach (ResponseEvent e in listEvents.Events)
                            {
                                if (e is PeerEntryEvent)
                                {
                                    PeerEntryEvent pee = (PeerEntryEvent)e;

                                    // Only listed peers are reported, and matching is exact and
                                    // case-sensitive via List.Contains. A listed peer absent from
                                    // the events produces no line at all.
                                    if (monitoredPeers.Contains(pee.ObjectName))
                                    {
                                        // Any status text without OK marks the whole result as an
                                        // error.
                                        if (!pee.Status.Contains("OK"))
                                        {
                                            result.IsError = true;
                                            result.Message.AppendLine(" Error: Peer " + pee.ObjectName + " has a bad state: " + pee.Status);
                                        }
                                        else if (pee.Status.Contains("ms"))
                                        {
                                            int latency = 0;

                                            try
                                            {
                                                // Extracts the number between the opening
                                                // parenthesis and ms. "OK (12 ms)" loses everything
                                                // through "(", giving "12 ms)"; then ")" and "ms"
                                                // are removed and trimming leaves 12. If parsing
                                                // fails, latency stays 0 and is still recorded.
                                                latency = Int32.Parse(pee.Status.Remove(0, pee.Status.IndexOf("(") + 1).Replace(")", "").Replace("ms", "").Trim());
                                            }
                                            catch (Exception lex)
                                            { 
                                            
                                            }

                                            // The measurement name includes the peer name, so each
                                            // monitored peer gets its own latency value.
                                            result.MValues.setValue(pee.ObjectName + " Latency in ms", latency);

                                            result.Message.AppendLine(" OK: Peer " + pee.ObjectName + " is up! Latency is " + latency + " ms");
                                        }
                                        else
                                        {
                                            result.Message.AppendLine(" OK: Peer " + pee.ObjectName + " is up!");

                                        }


                                    }

                                }
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Asterisk funcs, sip peer Info", ex);
                        result.IsError = true;
                        result.Message.AppendLine("SIP Peer information: Unavailable");


                    }

                    //Dahdi Info
                    if (!disableDahdi)
                    {
                        try
                        {
                            result.Message.AppendLine(" ");
                            // The DAHDI command is sent once with the same 15-second limit,
                            // without the retry used for channels.
                            CommandResponse rsp = (CommandResponse)m.SendAction(new CommandAction("dahdi show status"), 15*1000);
                            bool found = false;

                            result.Message.AppendLine("Dahdi information:");
                            foreach (string item in rsp.Result)
                            {
                                // Because of the OR, only a line holding both Description and
                                // bpviol (the header) is skipped. Every other line is split on
                                // double spaces with empty pieces dropped, so "Card 1     OK    0"
                                // gives hardware "Card 1" and, after Trim, state "OK". A line with
                                // no double space yields one piece and throws, making the section
                                // unavailable.
                                if (!item.Contains("Description") || !item.Contains("bpviol"))
                                {
                                    string[] splitString = item.Split(new string[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
                                    string hardw = splitString[0].Trim();
                                    string state = splitString[1].Trim();

                                    // Any state other than exactly OK is listed, and the error
                                    // flag is set once after the loop.
                                    if (state != "OK")
                                    {
                                        found = true;
                                        result.Message.AppendLine("  Error: " + hardw + " has a bad state: " + state);

                                    }
                                }
                            }

                            if (found)
                            {
                                result.IsError = true;
                            }
                            else
                            {
                                result.Message.AppendLine("  OK: No alarms detected");
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Asterisk funcs, dadhdi hardware  Info", ex);
                            result.IsError = true;
                            result.Message.AppendLine("Dahdi information: Unavailable");                        
                        }

                    }



                    //Mysql Info
                    if (!disableMySql)
                    {
                        try
                        {
                            result.Message.AppendLine(" ");
                            CommandResponse rsp = (CommandResponse)m.SendAction(new CommandAction("realtime mysql status"), 15*1000);

                            result.Message.AppendLine("MySql information:");
                            foreach (string item in rsp.Result)
                            {
                                // Each output line is judged alone: lines containing "connected
                                // to" are reported as OK, and all others as errors.
                                if (!item.Contains("connected to"))
                                {
                                    result.Message.AppendLine("  Error: " + item);
                                    result.IsError = true;
                                }
                                else
                                {
                                    result.Message.AppendLine("  OK: " + item);
                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Asterisk funcs, mysql connect Info", ex);
                            result.IsError = true;
                            result.Message.AppendLine("MySql information: Unavailable");
                        }

                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Asterisk funcs, main session", ex);
                    result.IsError = true;
                    result.Message.AppendLine("Asterisk information: Unavailable");
                }
                finally
                {
                    // Logoff failures are swallowed so that cleanup cannot replace the result
                    // built above.
                    try
                    {
                        if (m != null)
                        {
                            m.Logoff();
                            m = null;
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Throws when testLogin fails, before any lasting connection is made. Any later failure is
        /// logged and rethrown as a generic exception, whose message getList shows to the user.
        /// Peers are gathered only when the response reports success; otherwise an empty list is
        /// returned.
        /// </summary>
        public List<SIPPeer> getSIPPeers(string ip, string username, string password, int port)
        {
            if (!testLogin(ip, username, password, port))
            {
                throw new Exception("Login to Asterisk failed..Please check IP,username,password and port!");
            }

            List<SIPPeer> peers = new List<SIPPeer>();

            ManagerConnection m = null;


            try
            {
                m = new ManagerConnection(ip, port, username, password);
                m.Login();
                ResponseEvents listEvents = m.SendEventGeneratingAction(new SIPPeersAction(), 15 * 1000);
                if (listEvents.Response.IsSuccess())
                {
                    foreach (ResponseEvent e in listEvents.Events)
                    {
                        if (e is PeerEntryEvent)
                        {
                            PeerEntryEvent pee = (PeerEntryEvent)e;
                            SIPPeer peer = new SIPPeer();
                            peer.Name = pee.ObjectName;
                            peer.Status = pee.Status;

                            // Compares references, so each peer event adds a new entry.
                            if (!peers.Contains(peer))
                            {
                                peers.Add(peer);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                log4.Error("Asterisk funcs, get sip peer list", ex);
                throw new Exception("Could not get sip peers from asterisk");
            }
            finally
            {
                try
                {
                    if (m != null)
                    {
                        m.Logoff();
                        m = null;
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return peers;
            
        }

    


        /// <summary>
        /// Returns true only if Login completes without throwing. The connection is logged off at
        /// once, and all errors, including those from Logoff, are absorbed, so callers see only the
        /// boolean.
        /// </summary>
        private bool testLogin(string ip, string username, string password, int port)
        {
            bool rValue = false;
            ManagerConnection m = null;
            try
            {
                m = new ManagerConnection(ip, port, username, password);
                m.Login();
                rValue = true;
            }
            catch (Exception ex)
            {
                log4.Error("Asterisk funcs Login failed,ex: " + ex.Message.ToString());
            }
            finally
            {
                try
                {
                    if (m != null)
                    {
                        m.Logoff();
                        m = null;
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return rValue;
        }

        /// <summary>
        /// Speaks the manager protocol by hand: it logs in with events off, then sends either a
        /// Command action carrying directAMICommand or, when that is empty, a bare action named by
        /// command. It collects the reply, logs off and disconnects. Returns the accumulated reply
        /// text, or an empty string if login was not accepted. Every stage has its own catch, so
        /// errors are only logged.
        /// </summary>
        private string sendAMICommand(string ip, string username, string password, int port, string command, string directAMICommand)
        {

            int rc = 0;
            bool fine = false;
            Socket s = null;
            string res = string.Empty;

            try
            {
                // The socket is IPv4 only, and ip must be a literal address because
                // IPAddress.Parse does not resolve host names; a parse failure is logged and no
                // command is sent.
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //Establish the remote endpoint for the socket.
                IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(ip), port);

                // Connect to the remote endpoint.
                s.Connect(ipe);

                // Each header line ends in CRLF and a blank line ends the message, as the manager
                // protocol requires.
                s.Send(Encoding.ASCII.GetBytes("Action: Login" + "\r\n" + "Username: " + username + "\r\n" + "Secret: " + password + "\r\n" + "ActionID: 1" + "\r\n" + "Events: off" + "\r\n" + "\r\n"));

                do
                {
                    byte[] bytes = new byte[1024];
                    s.ReceiveTimeout = 10000;
                    try
                    {
                        rc = s.Receive(bytes);
                    }
                    catch (Exception ex)
                    {
                        if (fine)
                            break;

                    }


                    // Login counts as successful once a received chunk contains the acceptance
                    // text, matched case-insensitively.
                    if (Regex.Match(Encoding.ASCII.GetString(bytes, 0, rc), "Message: Authentication accepted", RegexOptions.IgnoreCase).Success)
                    {
                        fine = true;
                        break;
                    }


                    // for the while loop to stop receiving.
                    if (rc == 0) break;
                } while (true);

            }
            catch (Exception ex)
            {
                log4.Error("Asterisk login failed on command", ex);
            }

            try
            {

                if (fine)
                {
                    if (directAMICommand != string.Empty)
                    {
                        s.Send(Encoding.ASCII.GetBytes("Action: Command" + "\r\n" + "command: " + directAMICommand + "\r\n" + "\r\n"));
                    }
                    else
                    {
                        s.Send(Encoding.ASCII.GetBytes("Action: " + command + "\r\n" + "\r\n"));
                    }

                    // Reads until the peer closes (zero bytes) or ten seconds pass with no data,
                    // which raises a SocketException. The method therefore returns only after that
                    // silence.
                    do
                    {
                        byte[] bytes = new byte[48000];
                        s.ReceiveTimeout = 10000;
                        try
                        {
                            rc = s.Receive(bytes);
                        }
                        catch (SocketException exrc)
                        {
                            break;
                        }

                        // Decodes only the rc bytes actually received; ASCII decoding turns any
                        // non-ASCII byte into a question mark.
                        string temp = Encoding.ASCII.GetString(bytes, 0, rc);

                        res += temp;

                        if (rc == 0) break;
                    } while (true);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Asterisk command failed", ex);
            }

            try
            {
                // Logoff is sent even when login failed; its reply is read and discarded until the
                // socket closes or times out.
                s.Send(Encoding.ASCII.GetBytes("Action: Logoff" + "\r\n" + "ActionID: 1" + "\r\n" + "Events: off" + "\r\n" + "\r\n"));

                do
                {
                    byte[] bytes = new byte[1024];
                    s.ReceiveTimeout = 10000;
                    try
                    {
                        rc = s.Receive(bytes);
                    }
                    catch (Exception ex)
                    {
                        break;
                    }


                    if (rc == 0) break;
                } while (true);

            }
            catch (Exception ex)
            {

            }
            try
            {
                if (s != null)
                    s.Disconnect(false);

            }
            catch (Exception ex)
            {
            }

            return res;

        }
    }
}
