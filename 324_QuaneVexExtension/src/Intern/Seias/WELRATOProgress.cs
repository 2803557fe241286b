namespace QuaneVex.Extension.Intern.Seias
{
    /// <summary>
    /// WELRATOJson travels as a string, so the server receives it as an escaped JSON string, not a
    /// nested object.
    /// </summary>
    class WELRATOProgress : AuthInfo
    {
        public string JobId { get; set; }

        public string WELRATOJson { get; set; }
    }
}
