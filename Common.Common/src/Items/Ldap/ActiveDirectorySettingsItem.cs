namespace Common.Common.Items.Ldap
{
    public class ActiveDirectorySettingsItem
    {
        public bool IsSecure { get; set; }
        public bool IsAuthentication { get; set; }
        public string DomainFQDN { get; set; }
        public int PortNumber { get; set; }
        /// <summary>Stored encrypted; read with ToDecrypt.</summary>
        public string UserName { get; set; }
        /// <summary>Stored encrypted; read with ToDecrypt.</summary>
        public string Password { get; set; }
    }
}
