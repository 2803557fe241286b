/*
 * Holds five strings for a volume, set once in the constructor and read through getters. Equals,
 * GetHashCode and the operators all compare only the volume string, so two instances with the same
 * volume count as equal even when the other fields differ.
 */
using System;

namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    public class VolumeXP
    {
        private string volume;
        private string desc;
        private string type;
        private string status;
        private string info;

        public string Volume
        {
            get { return volume; }
        }

        public string Desc
        {
            get { return desc; }
        }

        public string Type
        {
            get { return type; }
        }

        public string Status
        {
            get { return status; }
        }

        public string Info
        {
            get { return info; }
        }

        public VolumeXP(string vol, string desc, string type, string info, string status)
        {
            volume = vol;
            this.desc = desc;
            this.type = type;
            this.info = info;
            this.status = status;
        }

        public override bool Equals(Object obj)
        {
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // one.
            if (obj == null || GetType() != obj.GetType())
                return false;

            // Only volume is compared; desc, type, info and status are ignored.
            if (volume.Equals(((VolumeXP)obj).volume))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the volume string, so equal instances hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            return volume == null ? 0 : volume.GetHashCode();
        }

        /// <summary>
        /// A null operand is equal only to another null.
        /// </summary>
        public static bool operator ==(VolumeXP obj1, VolumeXP obj2)
        {
            if (ReferenceEquals(obj1, null) || ReferenceEquals(obj2, null))
                return ReferenceEquals(obj1, obj2);
            // Same rule as Equals: instances with the same volume string are equal regardless of
            // their other fields.
            if (obj1.volume.Equals(obj2.volume))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Mirrors ==: returns false exactly where == returns true, including the null cases.
        /// </summary>
        public static bool operator !=(VolumeXP obj1, VolumeXP obj2)
        {
            if (ReferenceEquals(obj1, null) || ReferenceEquals(obj2, null))
                return !ReferenceEquals(obj1, obj2);
            if (obj1.volume.Equals(obj2.volume))
                return false;
            else
                return true;
        }
    }
}
