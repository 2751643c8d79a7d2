namespace NorroBex.CustomerSetup;

/// <summary>Installer-specific failures that already carry a user-editable code and guidance.</summary>
public sealed class SetupFault(string code, string title, string guidance, Exception? inner = null)
    : Exception(title, inner)
{
    /// <summary>
    /// Code is copied as-is into SetupError by SetupError.From, so it becomes the reported error
    /// code.
    /// </summary>
    public string Code { get; } = code;
    public string Guidance { get; } = guidance;
}
