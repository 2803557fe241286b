/*
 * Describes installed hotfixes so they can be rolled back. HotfixRollback holds a hotfix's ids,
 * name, description, beta flag, rollback directory, install time and a few kind flags, plus the
 * files it installed. Each HotfixFile records a path, name, hash and a System.Version. HotfixError
 * pairs an error number with its message.
 */
using System;
using System.Collections.Generic;
using ErrorReportV2.Classes;

namespace ErrorReportV2.Classes
{
    public class HotfixError
    {
        public string number { get; set; }
        public string error { get; set; }
    }

    public class HotfixFile
    {
        public string path { get; set; }
        /// <summary>
        /// System.Version compares its components numerically, so 1.10 orders after 1.9.
        /// </summary>
        public Version version { get; set; }
        public string name { get; set; }
        public string hash { get; set; }
    }

    public class HotfixRollback
    {
        public string id { get; set; }
        public string internalId { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public bool isBeta { get; set; }
        public string rollbackFixDir { get; set; }
        public DateTime installDate { get; set; }
        /// <summary>
        /// Not initialized, so it is null until a list is assigned.
        /// </summary>
        public List<HotfixFile> filesList { get; set; }      
        public bool isFileDepotHotfix { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string testRectangle { get; set; } = "";
        public bool isFastContactHotfix { get; set; }



    }
}
