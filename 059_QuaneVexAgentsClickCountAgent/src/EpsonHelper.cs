using System.Collections.Generic;

namespace QuaneVex.Agents.ClickCountAgent
{
    /// <summary>
    /// Holds the list of model names that need special handling and the lookup against it.
    /// </summary>
    internal class EpsonHelper
    {
        #region special printers

        /// <summary>
        /// Returns true if the given printer name is on the list of printers we have to handle in a special way.
        /// </summary>
        /// <param name="modellname">Printerlabel</param>
        /// <returns></returns>
        public static bool isSpecialEpson(string modellname)
        {
            // The name is upper-cased before lookup, so the match ignores case only because every
            // list entry is stored in upper case; a null name throws here. Only an exact
            // whole-name match counts, so "WF-5620 Series" is not special.
            if (modellList.Contains(modellname.ToUpper()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// List of epson printers we have to handle in a spcial way.
        /// </summary>
        private static List<string> modellList = new List<string>(new string[]
        {
            "WF-5620",
            "WF-5110",
            "WF-5690",
            "WF-5190",
            
            "WF-R5690",
            "WF-R5190",
            
            "WF-8590",
            "WF-8090",
            "WF-8510",
            "WF-8010",
            
            "WF-R8590",
            
            "WF-6590",
            "WF-6090",
            
            "WF-C869R",
            "WF-C20590",
            "WF-C17590",
            "WF-C5710",
            "WF-C5790",
            "WF-C5210",
            "WF-C5290",
            
            "WP-4595",
            "WP-4525",
            "WP-4515",
            "WP-4095",
            "WP-4015",
            
            "WP-M4595",
            "WP-M4525",
            "WP-M4095",
            "WP-M4015"
        });

        #endregion
    }
}
