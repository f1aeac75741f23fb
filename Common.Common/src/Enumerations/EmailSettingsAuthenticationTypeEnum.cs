/*
 * Lists the two authentication types email settings can choose between.
 */
namespace Common.Common.Enumerations
{
    public enum EmailSettingsAuthenticationTypeEnum
    {
        Anonymous,
        SpeciedUser
    }
}
