/*
 * Holds user-facing error text shown when a discovered device fails the UI check.
 */
namespace ecl4.connect.Notifications
{
    static class Error
    {
        public static string Code1 => "При обнаружении произошла ошибка. Код ошибки u1. Обратитесь в техподдержку";
    }
}
