/*
 * Builds the fixed install locations under Program Files, recomputing each path on every access.
 */
using System.IO;
using Microsoft.Win32;
using System.ServiceProcess;

namespace NorroBex.CustomerSetup;

/// <summary>Canonical Windows component locations for the v3 customer setup.</summary>
public static class SetupPaths
{
    /// <summary>
    /// Every component path nests under this root, so changing it moves all of them except the
    /// marker.
    /// </summary>
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorroBex");
    public static string AgentRoot => Path.Combine(InstallRoot, "Agent-v3");
    public static string PanelRoot => Path.Combine(InstallRoot, "Panel-v3");
    public static string AgentExe => Path.Combine(AgentRoot, "NorroBex.Agent.exe");
    public static string PanelExe => Path.Combine(PanelRoot, "NorroBex.CustomerPanel.exe");
    public static string RustDeskExe => Path.Combine(InstallRoot, "NorroBex.exe");
    /// <summary>
    /// Unlike the other paths, the install marker lives under Shared.LocalPaths.Root rather than
    /// under InstallRoot.
    /// </summary>
    public static string Marker => Path.Combine(Shared.LocalPaths.Root, "v3-install.json");
}
