/*
 * Wraps one row of the sequence_step table and leaves all storage to SequenceDB.Instance. An id of
 * 0 marks a step not yet stored. For such a step, save inserts it and SequenceDB assigns the next
 * free id. A nonzero id makes save update the stored row instead. refresh reloads the other fields
 * from the stored row with the same id.
 */
using log4net;
using System.Text;using LogDB = QuaneVex.Database.Log.LogDB;using LogCat = QuaneVex.Database.Log.LogCat;using LogType = QuaneVex.Database.Log.LogType;
using QuaneVex.Database.Log;

namespace QuaneVex.Database.Sequence
{
    public class SequenceStep
    {
        private int
            id;
        private string
            seqId;
        private string
            advice;
        private bool
            completed;
        private string
            result;

        /// <summary>
        /// Starts unsaved with id 0, an empty sequence id and completed false; SequenceDB sets
        /// SeqId when the owning sequence is saved.
        /// </summary>
        public SequenceStep(string advice)
            : this(0, string.Empty, advice, false, string.Empty)
        {
        }

        internal SequenceStep(int id, string seqId, string advice, bool completed, string result) 
        {
            this.id = id;
            this.seqId = seqId;
            this.advice = advice;
            this.completed = completed;
            this.result = result;
        }

        public static SequenceStep get(int id)
        {
            return SequenceDB.Instance.get(id);
        }

        public bool save()
        {
            if (this.id == 0)
            {
                bool ret = SequenceDB.Instance.create(this);
                // SequenceDB.create sets Id before inserting, so without this reset a failed
                // insert would leave an id with no stored row.
                if (ret == false)
                    this.id = 0;

                return ret;
            }

            return SequenceDB.Instance.update(this);
        }

        public bool refresh()
        {
            // An unsaved step has no row to read.
            if (this.id == 0)
                return false;

            SequenceStep s = SequenceStep.get(this.id);

            // The fields stay unchanged when the row is missing or could not be read.
            if (s == null)
                return false;

            this.seqId = s.seqId;
            this.advice = s.advice;
            this.completed = s.completed;
            this.result = s.result;

            return true;
        }

        #region Properties

        internal int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        internal string SeqId
        {
            get
            {
                return this.seqId;
            }
            set
            {
                this.seqId = value;
            }
        }

        public string Advice
        {
            get
            {
                return this.advice;
            }
        }

        public bool Completed
        {
            get
            {
                return this.completed;
            }
        }

        public string Result
        {
            get
            {
                return this.result;
            }
        }

        #endregion
    }
}
