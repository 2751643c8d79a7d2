/*
 * Defines a progress event record plus the ordered titles of the eight setup stages.
 */
namespace NorroBex.CustomerSetup;

/// <summary>Visible, auditable progress event emitted by the installer.</summary>
public sealed record SetupProgress(int Stage, string Message, bool Completed = false)
{
    /// <summary>
    /// Nothing here ties a Stage number to an index in this array or checks its range.
    /// </summary>
    public static readonly string[] Stages =
    [
        "בדיקת חבילת ההתקנה",
        "בדיקת התקנה קיימת",
        "חיבור לשרת התמיכה",
        "התקנת השליטה מרחוק",
        "בדיקת מנוע השליטה",
        "התקנת עוזר התיקונים",
        "הפעלת שירות התמיכה",
        "בדיקה סופית וקיצור דרך",
    ];
}
