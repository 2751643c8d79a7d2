/*
 * Records whether RustDesk is owned and when it was installed.
 */
namespace NorroBex.CustomerSetup;

public sealed record InstallMarker(bool OwnsRustDesk, string InstalledAtUtc);
