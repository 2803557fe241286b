/*
 * Records whether a product was found installed, which command-line tool was detected, and the
 * product's details. Each property passes values straight through to its field.
 */
using QuaneVex.Agents.Helpers.Software;

namespace QuaneVex.Agents.NetJapanHealthAgent
{
    public class InstallInfo
    {
        private bool installed = false;
        /// <summary>
        /// Stays an empty string until a caller records a detected CLI.
        /// </summary>
        private string detectedCLI = string.Empty;
        private ProductInfo cmpProdInfo;

        public bool Installed
        {
            get { return installed; }
            set { installed = value; }
        }

        public string DetectedCLI
        {
            get { return detectedCLI; }
            set { detectedCLI = value; }
        }

        public ProductInfo CmpProdInfo
        {
            get { return cmpProdInfo; }
            set { cmpProdInfo = value; }
        }
    }
}
