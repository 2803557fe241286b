/*
 * Sends progress lines from this process to a waiting reader over a local, outbound-only named
 * pipe whose name is built from the job id. Each write or send echoes the text to the console,
 * logs it with the job id, then writes one line to the pipe and flushes it. send serializes a
 * Message as single-line JSON, so the reader can split messages on line breaks.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace QuaneVex.RemoteInstall.Installer
{
    /**
     * Will be used from remote instance to write statusupdate back to the main instance.
     */
    public class Answer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Answer));

        NamedPipeClientStream pipe;

        StreamWriter pipeOut;

        string jobId;

        public Answer(string jobId)
        {
            this.jobId = jobId;
            log.Debug("Creating new pipe for remote install job: " + jobId);
            try
            {
                pipe = new NamedPipeClientStream("localhost", "se_remoteInstall_" + jobId, PipeDirection.Out);
                // Connect without a timeout blocks until the pipe server exists. If it throws,
                // pipeOut stays null and every later write only logs its failure.
                pipe.Connect();

                pipeOut = new StreamWriter(pipe);
            }
            catch (Exception e)
            {
                log.Error("Failed to create pipe for remote job: " + jobId, e);
            }
        }

        public void write(String text)
        {
            Console.WriteLine(text);
            log.Info("JOBID: " + jobId + " ANSWER: " + text);
            try
            {

                pipeOut.WriteLine(text);
                pipeOut.Flush();
            }
            catch (Exception e)
            {
                log.Error("Could not flush pipe (text).", e);
            }
        }

        public void send(Message m)
        {
            Console.WriteLine(m.Text + " " + m.Extra);
            log.Info("JOBID: " + jobId + " MESSAGE: " + m.Text + " - " + m.Extra);
            try
            {
                pipeOut.WriteLine(m.asJson().ToString(Formatting.None));
                pipeOut.Flush();
            }
            catch (Exception e)
            {
                log.Error("Could not flush pipe (json).", e);
            }
        }
    }
}
