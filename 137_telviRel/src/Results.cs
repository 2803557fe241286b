// The result records S7CON's methods return and 351
// (SiemensSPSStatus agent) reads. vStatus true means "report a problem"; vCode is 0 (bad input or
// error), 2 (PLC offline), 4 (PLC stop), 8 (running) or 16 (running, with a user error code).
namespace telviRel
{
    public class Status_Result
    {
        public bool vStatus;
        public int vCode;
        public int vUserCode;
        public string vUserText;
    }

    public class Inventory_Result
    {
        public bool vStatus;
        public int vCode;
        /// <summary>One line per block, e.g. "DB10  (AWL)".</summary>
        public string vInventoryText;
    }

    public class ValueReal_Result
    {
        public bool vStatus;
        public int vCode;
        public double vValue1;
        public double vValue2;
        public double vValue3;
        public double vValue4;
    }

    public class ValueInt16_Result
    {
        public bool vStatus;
        public int vCode;
        public int vValue1;
        public int vValue2;
        public int vValue3;
        public int vValue4;
    }
}
