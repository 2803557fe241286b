/*
 * Plain name/value pair for one header hop. Both properties start as empty strings and accept any
 * value, null included.
 */
namespace QuaneVex.Agents.MailroundTripAgent
{
    public class HeaderHop
    {
        #region "props"

        public string HopName
        {
            get { return hopName; }
            set 
            {
                hopName = value;
            }
        }

        public string HopValue
        {
            get { return hopValue; }
            set { hopValue = value; }
        }

        #endregion "props"

        string hopName = string.Empty;
        string hopValue = string.Empty;
    }
}
