using VeldeNor.Common.Enums;

namespace VeldeNor.Common.Items
{
    /// <summary>
    /// One entry of the catalog, a JSON list of these.
    /// </summary>
    public class CatalogItem
    {
        public CatalogKindEnum Kind { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
