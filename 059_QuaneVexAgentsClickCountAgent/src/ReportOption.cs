namespace QuaneVex.Agents.ClickCountAgent
{
    /// <summary>
    /// if different values are needed at different dates of the month use this enum type
    /// </summary>
    public enum ReportOption
    {
        //the begining of the month
        BEGIN_MONTH,

        //the end of the month
        END_MONTH,

        //at the end of every quarter
        EACH_QUARTER,

        //don't care
        NONE
    }
}
