namespace NorroBex.Shared;

public static class LocalPaths
{
    // Dev-only override, gated explicitly so an ambient environment
    // variable can never redirect machine-state paths in a deployment.
    public static string Root
    {
        get
        {
            // Both variables are required; an empty NORROBEX_APPROVAL_DIR falls through to the
            // machine-wide default.
            if (Environment.GetEnvironmentVariable("NORROBEX_AGENT_DEV") == "1" &&
                Environment.GetEnvironmentVariable("NORROBEX_APPROVAL_DIR") is { Length: > 0 } dev)
                return dev;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3");
        }
    }
    /// <summary>
    /// Approval files and consent state live here, so the dev override moves them too.
    /// </summary>
    public static string ControlRoot => Path.Combine(Root, "Control");
}
