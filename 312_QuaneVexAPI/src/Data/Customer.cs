/*
 * Customer record with address and contact fields, a distributor id and a secretKey, plus two
 * nested objects for the distributor reference and the distributor information. All three
 * constructors are empty, so distributor and distributorInformation stay null until assigned. User
 * differs here, because its constructor builds its nested objects.
 */
namespace QuaneVex.API.Data
{
    public class Customer
    {
        public Customer() { }

        public string customer_id { get; set; }
        public string country { get; set; }
        public string customerNumberExtern { get; set; }
        public string customerNumberIntern { get; set; }
        public string companyName { get; set; }
        public string street { get; set; }
        public string streetNumber { get; set; }
        public string zipCode { get; set; }
        public string city { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string distributor_id { get; set; }
        public string secretKey { get; set; }
        /// <summary>
        /// Sits beside distributor_id above, and nothing in these classes keeps the two in
        /// agreement.
        /// </summary>
        public CustomerDistributor distributor { get; set; }
        public CustomerDistributorInformation distributorInformation { get; set; }
    }

    /// <summary>
    /// Distributor reference whose customerNumberExtern is a string here, while UserDistributor
    /// holds it as a long.
    /// </summary>
    public class CustomerDistributor
    {
        public string id { get; set; }
        public string customerNumberExtern { get; set; }

        public CustomerDistributor() { }
    }

    public class CustomerDistributorInformation
    {
        public string website { get; set; }
        public string phone { get; set; }
        public bool hasLogo { get; set; }

        public CustomerDistributorInformation() { }
    }
}
