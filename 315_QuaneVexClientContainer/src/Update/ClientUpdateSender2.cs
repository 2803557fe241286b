using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.Update
{
    public class ClientUpdateSender2
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClientUpdateSender2));
        /// <summary>
        /// Each chunk is 204800 bytes. Example: 500000 bytes go out as 204800, 204800 and 91200,
        /// and only the last one is flagged.
        /// </summary>
        private const int CHUNKSIZE = 200 * 1024;

        /** the remote client container used to send updated files to client container */
        private IRemoteClientContainer client;

        /** version of the client to send */
        private int version;

        /**
         * list of files to send to the Client
         */
        private List<UpdateFileInfo> files;

        /**
         * Constructs a new update sender to send client updates to remote client container.
         * 
         * @param client the remote client that will receive the update
         * @param version the version of the update
         */
        public ClientUpdateSender2(IRemoteClientContainer client, int version)
        {
            this.client = client;
            this.version = version;

            this.loadFiles();
        }

        private void loadFiles()
        {
            this.files = new List<UpdateFileInfo>();

            this.files.Add(new QuaneVex.DataTypes.RPC.UpdateFileInfo(Constants.EXECUTABLE_UPDATER_NAME));
            // The package is read from Update/CAC_<version>.zip under the root path. A missing
            // file throws from send().
            this.files.Add(new QuaneVex.DataTypes.RPC.UpdateFileInfo("Update", "CAC_" + this.version + ".zip"));
        }

        public void send()
        {
            log4.InfoFormat("send update to {0}", this.client.ContainerId());
            string root = PathTools.getRootPath();
            foreach (UpdateFileInfo f in this.files)
            {
                byte[] fileBytes = File.ReadAllBytes(Path.Combine(root, Path.Combine(f.path, f.name)));
                QuaneVex.DataTypes.RPC.UpdateFileInfo fnew = new QuaneVex.DataTypes.RPC.UpdateFileInfo(f.path, f.name, fileBytes.Length);
                fnew.chunksize = CHUNKSIZE;
                List<byte> bytes = new List<byte>(fileBytes);
                this.sendFile(fnew, bytes);
            }
        }

        private void sendFile(UpdateFileInfo file, List<byte> bytes)
        {
            // A file of zero bytes sends no chunk at all, so the receiver never gets a last-chunk
            // flag for it.
            for (int i = 0; i < bytes.Count; i += CHUNKSIZE)
            {
                int chunkSize = CHUNKSIZE;
                bool isLast = false;
                // Uses >=, so a file that is an exact multiple of the chunk size flags its final
                // full chunk as last and never sends an empty one.
                if (i + CHUNKSIZE >= bytes.Count)
                {
                    isLast = true;
                    chunkSize = bytes.Count - i;
                }

                byte[] chunk = bytes.GetRange(i, chunkSize).ToArray();
                file.package = this.sendChunk(file, chunk, isLast);
            }
        }

        private int sendChunk(QuaneVex.DataTypes.RPC.UpdateFileInfo file, byte[] chunk, bool last)
        {
            log4.DebugFormat("{2}: sending chunk {0} of {1}", file.package, file.name, this.client.ContainerId());
            if (last)
            {
                log4.Debug("this is the last chunk");
            }

            this.client.receiveFile(file, chunk, last);
            // The package counter starts at the default of the newly created info and goes up by
            // one after each chunk is sent.
            return file.package + 1;
        }
    }
}
