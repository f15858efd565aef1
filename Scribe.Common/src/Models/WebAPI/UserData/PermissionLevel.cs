/*
 * User permission levels, declared from None to Admin with values 0 to 3.
 */
namespace Scribe.Common.Models.WebAPI.UserData;

public enum PermissionLevel
{
    None,
    Read,
    Write,
    Admin,
}
