/*
 * Turns any setup exception into a SetupError with a stable code, a Hebrew title and Hebrew
 * guidance. From first walks the inner-exception chain for antivirus error codes and SetupFault
 * instances. It then tests only the outermost exception against the process, access, network,
 * timeout, locked-file and NetFree cases in that order, and falls back to INSTALL_FAILED.
 * ThrowIfNetFreeBlocked raises the exception whose message the NetFree case later matches.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;

namespace NorroBex.CustomerSetup;

/// <summary>Structured machine and human-readable setup failure.</summary>
public sealed record SetupError(string Code, string Title, string Guidance)
{
    public static SetupError From(Exception exception)
    {
        // Levels are checked from outer to inner, and at each level the antivirus test runs before
        // the SetupFault test, so the first level matching either one decides the result.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Win32Exception carries its own native code; for other exceptions the low 16 bits of
            // HResult hold the Windows error number.
            int nativeCode = current is Win32Exception win32 ? win32.NativeErrorCode : current.HResult & 0xFFFF;
            if (nativeCode is 225 or 226)
            {
                return new SetupError(
                    "ANTIVIRUS_BLOCK",
                    "האנטי־וירוס חסם רכיב של ההתקנה",
                    "ההתקנה נעצרה. יש לפתוח את היסטוריית ההגנה באנטי־וירוס ולמסור לטכנאי את שם הזיהוי. ניסיון נוסף עלול להיחסם שוב עד לבירור החסימה.");
            }
            if (current is SetupFault fault)
            {
                return new SetupError(fault.Code, fault.Message, fault.Guidance);
            }
        }

        // From here on only the outermost exception is tested, so a wrapped process or network
        // failure falls through to the generic result.
        if (exception is SetupProcessException process)
        {
            return new SetupError(
                "PROCESS_" + process.ExitCode,
                "Windows לא הצליח להשלים פעולה של ההתקנה",
                process.ExitCode == 1072
                    ? "שירות מההתקנה הקודמת ממתין להסרה. הפעילו מחדש את המחשב ואז הריצו שוב את המתקין."
                    : $"רכיב: {process.Executable}, קוד Windows: {process.ExitCode}. לחצו על העתק פרטי שגיאה ומסרו לטכנאי את הפרטים.");
        }

        if (exception is UnauthorizedAccessException)
        {
            return new SetupError(
                "ACCESS_DENIED",
                "אין הרשאה לשמור או לעדכן את קובצי התמיכה",
                "פתחו את המתקין מחדש ואשרו את בקשת המנהל של Windows. אם הבעיה חוזרת, מסרו לטכנאי את פרטי השגיאה.");
        }

        if (exception is HttpRequestException http)
        {
            return new SetupError(
                "NETWORK" + (http.StatusCode is { } status ? "_" + (int)status : ""),
                "לא ניתן להתחבר לשרת התמיכה",
                "בדקו שחיבור האינטרנט פעיל. ברשת מסוננת ייתכן שנדרש אישור לכתובת support.helpdesk.example. לאחר מכן לחצו על ניסיון נוסף.");
        }

        // OperationCanceledException also covers TaskCanceledException, so a cancelled HTTP call
        // is reported as a timeout.
        if (exception is TimeoutException or OperationCanceledException)
        {
            return new SetupError(
                "TIMEOUT",
                "רכיב ההתקנה לא הגיב בזמן",
                "המתינו לסיום פעולות אחרות במחשב ולחצו על ניסיון נוסף. אם השגיאה חוזרת, העבירו לטכנאי את פרטי השגיאה.");
        }

        if (exception is IOException io && (io.HResult & 0xFFFF) is 32 or 33)
        {
            return new SetupError(
                "FILE_IN_USE",
                "קובץ של התמיכה עדיין נמצא בשימוש",
                "סגרו חלון נוסף של NorroBex ולחצו על ניסיון נוסף. אם הקובץ עדיין נעול, הפעילו מחדש את המחשב והריצו שוב את המתקין.");
        }

        // Matches the word that ThrowIfNetFreeBlocked puts at the start of its message, because
        // that exception is a plain InvalidOperationException with no code of its own.
        if (exception.Message.Contains("נטפרי", StringComparison.Ordinal))
        {
            return new SetupError(
                "NETFREE_BLOCK",
                "נטפרי חסמה את החיבור לשרת התמיכה",
                "יש לבקש מנטפרי לאשר את support.helpdesk.example. לאחר אישור הכתובת לחצו על ניסיון נוסף.");
        }

        return new SetupError(
            "INSTALL_FAILED",
            "לא ניתן להשלים את השלב הנוכחי",
            "לחצו על העתק פרטי שגיאה ושלחו את הפרטים לטכנאי. תוכלו לנסות שוב מאותו חלון; השלבים שכבר הסתיימו ייבדקו מחדש.");
    }
}

/// <summary>Detects server responses blocked by the NetFree content filter.</summary>
public static class SetupNetworkErrors
{
    public static void ThrowIfNetFreeBlocked(HttpResponseMessage response, Uri endpoint)
    {
        // Only a 418 whose reason phrase mentions NetFree counts; a missing reason phrase gives
        // null, which is not true, so the method returns.
        if ((int)response.StatusCode != 418 || response.ReasonPhrase?.Contains("NetFree", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        // GetLeftPart with Path drops the query string and fragment from the reported URL.
        string blockedUrl = endpoint.GetLeftPart(UriPartial.Path);
        throw new InvalidOperationException(
            $"נטפרי חסמה את החיבור לשרת התמיכה (HTTP 418).\n\nהכתובת שנחסמה:\n{blockedUrl}\n\nיש לבקש מנטפרי לאשר את הגישה לשרת התמיכה. לאחר אישור הכתובת, יש להריץ את ההתקנה שוב.\nההתקנה לא הושלמה.");
    }
}
