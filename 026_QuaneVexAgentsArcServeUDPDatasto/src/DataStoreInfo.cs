/*
 * Holds one data store's name, id, deduplication flag and overall state, plus total and free sizes
 * for volume, index, hash, data and memory. From each total/free pair it derives a usage
 * percentage. parseExtendedDataStoreInfo fills these from the utility's per-store text. It reads
 * either one combined deduplication-and-status line or a separate line for each, then a total line
 * and a free line per area. Parsing writes the fields directly, so the raw numbers from the text
 * are stored. The index, hash, data and RAM setters divide their input by 1074000000 before
 * storing.
 */
using System;

namespace QuaneVex.Agents.ArcServeUDPDatastoreAgent
{
    public class DataStoreInfo
    {
        string name = string.Empty;
        string id = string.Empty;
        bool deduplicationEnabled = false;
        /// <summary>
        /// The defaults are deduplication off and state Down, so a store whose details cannot be
        /// read fails both checks.
        /// </summary>
        DSOverallState overallstate = DSOverallState.Down;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool DeduplicationEnabled
        {
            get { return deduplicationEnabled; }
            set { deduplicationEnabled = value; }
        }

        public DSOverallState Overallstate
        {
            get { return overallstate; }
            set { overallstate = value; }
        }

        //vol
        long totalVolume = 0;
        long freeVolume = 0;
        public long TotalVolume
        {
            get { return totalVolume; }
            set { totalVolume = value; }
        }

        public long FreeVolume
        {
            get { return freeVolume; }
            set { freeVolume = value; }
        }

        public double VolumeUsage
        {
            get
            {
                // Usage is 100 minus the free share, rounded to one decimal: 250 free of 1000
                // total gives 100 - 25 = 75.0. The division is done in double, so a total of 0
                // gives NaN or an infinity rather than an exception.
                return Math.Round(100 - (((double)freeVolume) / ((double)totalVolume) * 100), 1);
            }
        }

        //index
        long totalIndex = 0;
        long freeIndex = 0;
        public long TotalIndex
        {
            get { return totalIndex; }
            // Integer division truncates, so any value below 1074000000 is stored as 0.
            set { totalIndex = value / 1074000000L; }
        }

        public long FreeIndex
        {
            get { return freeIndex; }
            set { freeIndex = value / 1074000000L; }
        }

        public double IndexUsage
        {
            get
            {
                // Uses the same formula as VolumeUsage, over the index fields.
                return Math.Round(100 - (((double)freeIndex) / ((double)totalIndex) * 100), 1);
            }
        }

        //hash
        long totalHash = 0;
        long freeHash = 0;
        public long TotalHash
        {
            get { return totalHash; }
            set { totalHash = value / 1074000000L; }
        }

        public long FreeHash
        {
            get { return freeHash; }
            set { freeHash = value / 1074000000L; }
        }

        public double HashUsage
        {
            get
            {
                return Math.Round(100 - (((double)freeHash) / ((double)totalHash) * 100), 1);
            }
        }


        //Data
        long totalData = 0;
        long freeData = 0;

        public long TotalData
        {
            get { return totalData; }
            set { totalData = value / 1074000000L; }
        }

        public long FreeData
        {
            get { return freeData; }
            set { freeData = value / 1074000000L; }
        }

        public double DataUsage
        {
            get
            {
                return Math.Round(100 - (((double)freeData) / ((double)totalData) * 100), 1);
            }
        }

        //RAM
        long totalRAM = 0;
        long freeRAM = 0;
        public long TotalRAM
        {
            get { return totalRAM; }
            set { totalRAM = value / 1074000000L; }
        }

        public long FreeRAM
        {
            get { return freeRAM; }
            set { freeRAM = value / 1074000000L; }
        }

        public double RAMUsage
        {
            get
            {
                return Math.Round(100 - (((double)freeRAM) / ((double)totalRAM) * 100), 1);
            }
        }

        /// <summary>
        /// Values build up on the object. Deduplication is only ever switched on, and each field
        /// changes only when its own line appears, so a second call keeps values the new text does
        /// not mention.
        /// </summary>
        public void parseExtendedDataStoreInfo(string output)
        {
            string line = string.Empty;
            using (var sr = new System.IO.StringReader(output))
            {
                while ((line = sr.ReadLine()) != null)
                {

                    if (line.Trim() == string.Empty)
                    {
                        continue;
                    }

                    // Combined form: the part before the first comma gives deduplication, on only
                    // for "1". The part after it gives the state number, cast straight to
                    // DSOverallState. A non-numeric state makes int.Parse throw to the caller.
                    if (line.Contains("Deduplication") && line.Contains("Overall Status"))
                    {
                        //parse one round less code
                        string[] parts = line.Split(new string[] { "," }, StringSplitOptions.None);
                        if (parts[0].Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim() == "1")
                        {
                            this.deduplicationEnabled = true;
                        }
                        this.overallstate = (DSOverallState)int.Parse(parts[1].Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }
                    else
                    {
                        if (line.Contains("Deduplication enabled:"))
                        {
                            // Separate-line form: deduplication is switched on only for the exact
                            // text "True".
                            if (line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim() == "True")
                            {
                                this.deduplicationEnabled = true;
                            }
                        }

                        if (line.Contains("Overall Status:"))
                        {
                            // The state is Running only for the exact text "Running"; anything
                            // else sets Down.
                            if (line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim().Equals("Running"))
                            {
                                this.overallstate = DSOverallState.Running;
                            }
                            else
                            {
                                this.overallstate = DSOverallState.Down;
                            }
                        }
                    }

                    //volume
                    if (line.Contains("Volume total size:") && !line.Contains("Index") && !line.Contains("Hash") && !line.Contains("Data"))
                    {
                        // Lines that also mention Index, Hash or Data are excluded here.
                        // long.Parse throws on any value that is not a whole number, and the
                        // exception reaches the caller.
                        this.totalVolume = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    if (line.Contains("Volume free size:") && !line.Contains("Index") && !line.Contains("Hash") && !line.Contains("Data"))
                    {
                        this.freeVolume = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    //index
                    if (line.Contains("Index volume total size:"))
                    {
                        this.totalIndex = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    if (line.Contains("Index volume free size:"))
                    {
                        this.freeIndex = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    //hash
                    if (line.Contains("Hash volume total size:"))
                    {
                        this.totalHash = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    if (line.Contains("Hash volume free size:"))
                    {
                        this.freeHash = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    //data
                    if (line.Contains("Data volume total size:"))
                    {
                        this.totalData = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    if (line.Contains("Data volume free size:"))
                    {
                        this.freeData = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    //RAM
                    if (line.Contains("Memory total size:"))
                    {
                        // Memory reports "available" rather than "free" in its label; that value
                        // is stored as the free RAM figure behind RAMUsage.
                        this.totalRAM = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }

                    if (line.Contains("Memory available size:"))
                    {
                        this.freeRAM = long.Parse(line.Split(new string[] { ":" }, StringSplitOptions.None)[1].Trim());
                    }
                }
            }
        }
    }
}
