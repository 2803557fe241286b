/*
 * Holds one printer's consumable readings, grouped into separate lists for toner, waste toner,
 * drum, FUser and belt items. Every item carries a name and a percentage; drum, FUser and belt
 * items add a direction string. The lists start empty, and containsTonerItem searches only the
 * toner list.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.PrinterTonerAgent
{
    public class PrinterData
    {
        #region data collections
        /// <summary>
        /// The setters swap in the caller's list reference without copying it, so later changes to
        /// that list show up here.
        /// </summary>
        public List<TonerInfo> Toners { get => toners; set => toners = value; }
        public List<WasteTonerInfo> WastToners { get => wastToners; set => wastToners = value; }
        public List<DrumInfo> DrumUnits { get => drumUnits; set => drumUnits = value; }
        public List<FUserInfo> FUsers { get => fUsers; set => fUsers = value; }
        public List<BeltInfo> Belts { get => belts; set => belts = value; }

        #endregion


        #region private attributes

        private List<TonerInfo> toners = new List<TonerInfo>();
        private List<WasteTonerInfo> wastToners = new List<WasteTonerInfo>();
        private List<DrumInfo> drumUnits = new List<DrumInfo>();
        private List<FUserInfo> fUsers = new List<FUserInfo>();
        private List<BeltInfo> belts = new List<BeltInfo>();

        #endregion


        #region public functions

        /// <summary>
        /// Scans Toners in order with case-sensitive string equality and returns the index of the
        /// first match, or -1. For names ["Black","Cyan"], "Cyan" gives 1 and "cyan" gives -1.
        /// </summary>
        public int containsTonerItem(string name)
        {
            int retVal = -1;
            int counter = 0;

            foreach (TonerInfo tonInfo in Toners)
            {
                if (tonInfo.Name == name)
                {
                    retVal = counter;
                    break;
                }
                counter++;
            }

            return retVal;
        }

        #endregion

    }
  
    public class TonerInfo
    {
        #region public attributes
        public string Name { get => name; set => name = value; }
        /// <summary>
        /// Only reads are rounded to one decimal; the stored value keeps full precision, so setting
        /// 42.36 reads back as 42.4.
        /// </summary>
        public double PercentValue { get => Math.Round(percentValue, 1); set => percentValue = value; }
        #endregion
        #region private attributes

        private string name = string.Empty;
        /// <summary>
        /// Reads back as -1 until a value is set.
        /// </summary>
        private double percentValue = -1;

        #endregion
    }

    public class WasteTonerInfo : TonerInfo
    {
    }

    /// <summary>
    /// Adds only a direction string to the inherited name and percentage; FUserInfo and BeltInfo
    /// below follow the same pattern.
    /// </summary>
    public class DrumInfo : TonerInfo
    {
        public string Direction { get => direction; set => direction = value; }

        private string direction = string.Empty;
    }

    public class FUserInfo : TonerInfo
    {
        public string Direction { get => direction; set => direction = value; }

        private string direction = string.Empty;

    }

    public class BeltInfo : TonerInfo
    {
        public string Direction { get => direction; set => direction = value; }

        private string direction = string.Empty;
    }
}
