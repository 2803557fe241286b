/*
 * Holds the size data for one volume found by the space check: a display name, plus total and free
 * space as unsigned counts that the callers read as bytes.
 */
using System;

namespace QuaneVex.Agents.UVHDSpaceAgent
{
    /// <summary>
    /// getUVHDs fills one instance per WMI volume row. Nothing here keeps FreeSpace at or below
    /// Capacity.
    /// </summary>
    public class UVHD
    {
        // Unique names for our UVHDs
        private string name = String.Empty;
        // How much space in total
        private ulong capacity = 0;
        // How much space is free
        private ulong freeSpace = 0;


        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }
        public ulong Capacity
        {
            get
            {
                return this.capacity;
            }
            set
            {
                this.capacity = value;
            }
        }
        public ulong FreeSpace
        {
            get
            {
                return this.freeSpace;
            }
            set
            {
                this.freeSpace = value;
            }
        }
    }

}
