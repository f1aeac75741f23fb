/*
 * Filled by reflection, so each property name must equal a value name in a registry Uninstall
 * entry.
 */
namespace VeldeNor.JalteNix.Core.Items
{
    //https://stackoverflow.com/questions/1573942/inspecting-registry-key-and-subkeys-in-c-sharp
    public class RegisteryInfoItem
    {
        //Hkey Info
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
    }
}
