/*
 * Builds a Product_Info snapshot from the WMI Product_Info instance with Identifier 0. Each
 * property is read through TryGetPropertyValue, so one that cannot be read leaves its field null
 * instead of failing the call. The private constructor makes GetProductInfo the only way to get an
 * instance, and it returns null when no WMI object is found.
 */
using QuaneVex.Extension.Intern.Avira;

namespace QuaneVex.Extension.Handler.Avira.WMI
{
    class Product_Info
    {
        public string Identifier { get; set; }
        public string Product_Name { get; set; }
        public string Engine_Date { get; set; }
        public string Engine_Version { get; set; }
        public string Product_Date { get; set; }
        public string Product_Version { get; set; }
        public string VDF_Date { get; set; }
        public string VDF_Version { get; set; }
        public string Webcat_Version { get; set; }
        public string AntiSpam_Version { get; set; }
        /// <summary>
        /// Nullable because the WMI value is cast with as uint?, so a missing value, or one boxed
        /// as any type other than uint, gives null.
        /// </summary>
        public uint? Filter_Type { get; set; }
        public string Product_Language { get; set; }
        public uint? Product_ID { get; set; }
        public string Install_Path { get; set; }

        private Product_Info()
        {
        }

        public static Product_Info GetProductInfo()
        {
            var item = WmiHelper.GetObject(AviraWMIClass.Product_Info, "Identifier", "0");
            // Unlike GetLicenseInfo there is no try block here, so an exception thrown by
            // WmiHelper.GetObject reaches the caller.
            if (item != null)
            {
                return new Product_Info
                {
                    Identifier = item.TryGetPropertyValue("Identifier") as string,
                    Product_Name = item.TryGetPropertyValue("Product_Name") as string,
                    Engine_Date = item.TryGetPropertyValue("Engine_Date") as string,
                    Engine_Version = item.TryGetPropertyValue("Engine_Version") as string,
                    Product_Date = item.TryGetPropertyValue("Product_Date") as string,
                    Product_Version = item.TryGetPropertyValue("Product_Version") as string,
                    VDF_Date = item.TryGetPropertyValue("VDF_Date") as string,
                    VDF_Version = item.TryGetPropertyValue("VDF_Version") as string,
                    Webcat_Version = item.TryGetPropertyValue("Webcat_Version") as string,
                    AntiSpam_Version = item.TryGetPropertyValue("AntiSpam_Version") as string,
                    Filter_Type = item.TryGetPropertyValue("Filter_Type") as uint?,
                    Product_Language = item.TryGetPropertyValue("Product_Language") as string,
                    Product_ID = item.TryGetPropertyValue("Product_ID") as uint?,
                    Install_Path = item.TryGetPropertyValue("Install_Path") as string
                };
            }
            return null;
        }
    }
}
