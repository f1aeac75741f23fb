// Stand-in for the outside licence model library ArkLicense.Model: only the types and members
// that the VeldeNor parts call.

namespace ArkLicense.Model.Enums.ArkLicense
{
    public enum CustomerTypeEnum
    {
        Business
    }
}

namespace ArkLicense.Model.Items.Abstract.ArkLicense
{
    using global::ArkLicense.Model.Enums.ArkLicense;

    /// <summary>What a client sends to the vendor's API about itself and its customer.</summary>
    public class CustomersRequestItem
    {
        public string ProductGuid { get; set; }
        public string ProductVersion { get; set; }
        public int ClientCount { get; set; }
        public string CustomerName { get; set; }
        public string CustomerDescription { get; set; }
        public CustomerTypeEnum CustomerType { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPassword { get; set; }
    }
}

namespace ArkLicense.Model.Items.ArkLicense
{
    /// <summary>What the licence server grants.</summary>
    public class LicensePackageItem
    {
        public int LicenceType { get; set; }
        public CustomerItem Customer { get; set; }
    }

    public class CustomerItem
    {
        public int ClientCount { get; set; }
        public string CustomerName { get; set; }
        public string CustomerDescription { get; set; }
        public string CustomerType { get; set; }
        public string CustomerPhone { get; set; }
    }
}
