/*
 * Holds one physical drive's status, position and serial as text. Serial reads "-not available-"
 * until a value is assigned.
 */
namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    public class PhysicalDriveInformation
    {
       private string status;
       private string position;
       private string serial = "-not available-";



       public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string Position
        {
            get { return position; }
            set { position = value; }
        }

        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }
    }
}
