/*
 * Network profile categories; Enum.Parse maps Get-NetConnectionProfile's NetworkCategory text onto
 * these names.
 */
namespace lib.ecl4.connect.Enums
{
    public enum NetworkCategory
    {
        Unknown = -1,
        Public,
        Private,
        DomainAuthenticated,
    }
}
