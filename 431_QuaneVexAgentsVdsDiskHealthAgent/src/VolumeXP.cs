using System;

namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    /// <summary>
    /// Equality is by volume string only; the other fields are ignored.
    /// </summary>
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
            if (obj == null || GetType() != obj.GetType())
                return false;

            if (volume.Equals(((VolumeXP)obj).volume))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Uses the reference hash, so two equal instances usually hash differently and hash-based
        /// lookups will not find them as equal.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Either operand being null throws, since volume is read without a null check; obj1 ==
        /// null on a null variable throws too.
        /// </summary>
        public static bool operator ==(VolumeXP obj1, VolumeXP obj2)
        {
            if (obj1.volume.Equals(obj2.volume))
                return true;
            else
                return false;
        }

        public static bool operator !=(VolumeXP obj1, VolumeXP obj2)
        {
            if (obj1.volume.Equals(obj2.volume))
                return false;
            else
                return true;
        }
    }
}
