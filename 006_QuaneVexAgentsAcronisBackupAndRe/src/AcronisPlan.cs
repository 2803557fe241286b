/*
 * Holds one Acronis backup plan as getAcronisHealth reads it: name, status and state texts, last
 * start time, an identifier, and its list of backup tasks.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.AcronisBackupAndRecoveryAgent
{
    public class AcronisPlan
    {
        private String name;
        public String Name
        {
            get { return name; }
            set { this.name = value; }
        }
        private String status;
        public String Status
        {
            get { return this.status; }
            set { this.status = value; }
        }
        /// <summary>
        /// getAcronisHealth compares State with "need_interaction" and Status with lowercase texts
        /// such as "ok", and may overwrite Status with an annotated text.
        /// </summary>
        private String state;
        public String State
        {
            get { return state; }
            set { state = value; }
        }
        private DateTime lastStart;
        public DateTime LastStart
        {
            get { return lastStart; }
            set { lastStart = value; }
        }

        private String planGuid;
        public String PlanGuid
        {
            get { return planGuid; }
            set { this.planGuid = value; }
        }

        /// <summary>
        /// getAcronisHealth counts and enumerates this list. An empty list makes the plan's own
        /// LastStart the basis of its age check.
        /// </summary>
        private List<AcronisBackupTask> backups;
        public List<AcronisBackupTask> Backups
        {
            get { return this.backups; }
            set { this.backups = value; }
        }


    }
}
