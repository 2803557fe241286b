namespace QuaneVex.Agents.LancomHealthAgent
{
    /* Operation der WLAN-Schnittstelle: 0 - nein  */
    public enum WLAN_OPERATING
    {
        /// <summary>
        /// A reported 0 maps to No and 1 to Yes; any other number gives an unnamed value.
        /// </summary>
        No = 0,
        Yes = 1,
    }
}
