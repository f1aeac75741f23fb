/*
 * Declares a logo item type that carries no members.
 */
namespace Common.Common.Items.Logo
{
    public class LogoItem
    {
    }
}
