namespace QuaneVex.DataTypes.RPC
{
    /// <summary>
    /// The version on offer and whether the asking container must update to it.
    /// </summary>
    public class UpdateInfo
    {
        public int version;
        public bool required;

        public UpdateInfo(int version, bool required)
        {
            this.version = version;
            this.required = required;
        }
    }
}
