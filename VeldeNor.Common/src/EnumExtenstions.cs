using System;
using ArkLicense.Model.Items.Abstract.ArkLicense;

namespace VeldeNor.Common
{
    public static class EnumExtenstions
    {
        /// <summary>
        /// The member of T named by the value's text (an enum of another type, or a name).
        /// </summary>
        public static T ToEnum<T>(object value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), Convert.ToString(value), true);
        }

        /// <summary>
        /// Attaches the product and this machine to a request for the vendor's API.
        /// </summary>
        public static CustomersRequestItem ToAttachEnvironments(this CustomersRequestItem item, string productGuid)
        {
            item.ProductGuid = productGuid;
            if (item.CustomerName.IsNullOrEmpty())
                item.CustomerName = Environment.MachineName;
            return item;
        }
    }
}
