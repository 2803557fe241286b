/*
 * Holds one sequence of steps with its type, completion flag and last result, and stores it
 * through SequenceDB.Instance. An empty id marks a sequence that has not been stored yet: the
 * first save assigns an id and inserts, later saves update, and refresh works only once an id
 * exists. The Steps property hands out the live list, so adding to it directly skips the SeqId
 * stamping that addStep does.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Database.Sequence
{
    public class Sequence
    {
        private string id;
        private SequenceType type;
        private List<SequenceStep> steps = new List<SequenceStep>();
        private bool completed;
        private string lastResult;

        public Sequence(SequenceType type)
            : this(string.Empty, type, false, string.Empty)
        {
        }

        internal Sequence(string id, SequenceType type, bool completed, string lastResult)
        {
            this.id = id;
            this.type = type;
            this.completed = completed;
            this.lastResult = lastResult;
        }

        /// <summary>
        /// With no id, a new GUID is assigned before create so that SequenceDB stores it. If create
        /// fails the id is cleared, so the next save tries the insert again instead of updating a
        /// row that does not exist.
        /// </summary>
        public bool save()
        {
            if (id == string.Empty)
            {
                id = Guid.NewGuid().ToString();
                bool result = SequenceDB.Instance.create(this);
                if (!result)
                {
                    id = string.Empty;
                }

                return result;
            }

            return SequenceDB.Instance.update(this);
        }

        /// <summary>
        /// Copies type, completed and lastResult from the stored record; the steps are not
        /// reloaded. Returns false when the sequence is unsaved or no record is found.
        /// </summary>
        public bool refresh()
        {
            if (id == string.Empty)
            {
                return false;
            }

            Sequence sequence = get(id);
            if (sequence == null)
            {
                return false;
            }
            type = sequence.type;
            completed = sequence.completed;
            lastResult = sequence.lastResult;

            return true;
        }

        public static Sequence get(string id)
        {
            return SequenceDB.Instance.get(id);
        }

        public static Sequence getLatest(SequenceType type)
        {
            return null;
        }

        /// <summary>
        /// Stamps the step with the current id, which is still empty if the sequence has not been
        /// saved yet.
        /// </summary>
        public void addStep(SequenceStep step)
        {
            step.SeqId = id;
            this.steps.Add(step);
        }

        /// <summary>
        /// A null argument becomes an empty list, so Steps does not return null after this call.
        /// </summary>
        internal void setSteps(List<SequenceStep> steps)
        {
            if (steps == null)
            {
                steps = new List<SequenceStep>();
            }

            this.steps = steps;
        }

        public List<SequenceStep> Steps
        {
            get { return steps; }
        }

        public string Id
        {
            get { return id; }
        }

        public SequenceType Type
        {
            get { return type; }
        }

        public bool Completed
        {
            get { return completed; }
        }

        public string LastResult
        {
            get { return lastResult; }
        }
    }
}
