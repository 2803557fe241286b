/*
 * Gathers key/label rows for a remote request in a JSON array and tracks when the request counts
 * as done: either after finished() or setError(), or once the timeout has passed since
 * construction. After setError the array holds only the ERROR row, and addValue throws.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace QuaneVex.DataTypes.Agents{
    
    public class RemoteData {
        
        private const int DEFAULT_TIMEOUT_MS = 10000;
        private const int MAX_TIMEOUT_MS = 600000;
        
        private int timeout;
        private DateTime created;
        
        public RemoteData() : this(DEFAULT_TIMEOUT_MS) { }
        
        private JArray data = new JArray();
        private bool isError = false;
        private bool isFinished = false;

        public RemoteData(int timeoutMs){
            // Values above 600000 ms fall back to 10000, not to the maximum: 700000 gives 10000.
            if (timeoutMs > MAX_TIMEOUT_MS) {
                timeoutMs = DEFAULT_TIMEOUT_MS;
            }
            this.timeout = timeoutMs;
            this.created = DateTime.UtcNow;
        }

        public void addValue(string key, string value)
        {
            if (this.isError)
            {
                throw new InvalidOperationException("Cannot add a new key/value pair if the state object is in an error state");
            }
            var pair = new JObject();
            pair.Add("key", key);
            pair.Add("label", value);

            data.Add(pair);
        }

        public void finished()
        {
            this.isFinished = true;
        }

        public void setError(string message)
        {
            // Earlier rows are dropped, and the error row is added before isError is set, because
            // addValue throws once it is.
            this.data = new JArray();
            this.addValue("ERROR", message);
            this.isError = true;
            this.finished();
        }

        public bool Timedout
        {
            get
            {
                // A timeout of 0 never expires; a negative one puts the limit in the past, so it
                // counts as timed out at once.
                if (this.timeout == 0)
                {
                    return false;
                }
                DateTime now = DateTime.UtcNow;
                DateTime limit = this.created.AddMilliseconds(timeout);
                return limit < now;
            }
        }

        public bool HasFinished
        {
            get
            {
                return this.Timedout || this.isFinished;
            }
        }

        public override string ToString(){
            return this.data.ToString();
        }
    }
}
