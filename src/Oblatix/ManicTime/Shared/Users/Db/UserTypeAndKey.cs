/*
 * Joins type and key: ("windows", "ann") gives "windows:ann".
 */
namespace Oblatix.ManicTime.Shared.Users.Db;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
