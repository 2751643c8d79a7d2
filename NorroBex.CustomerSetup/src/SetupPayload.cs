/*
 * Extracts the embedded zip resource into a new, uniquely named temp folder and deletes that
 * folder on Dispose, so the instance must stay alive until the extracted installers are done.
 */
using System.IO;
using System.IO.Compression;

namespace NorroBex.CustomerSetup;

/// <summary>Owns the temporary customer component package until all installers finish.</summary>
public sealed class SetupPayload : IDisposable
{
    public string Root { get; }

    private SetupPayload(string root) => Root = root;

    public static SetupPayload Extract()
    {
        // A missing resource throws before any temp folder is created.
        Stream stream = typeof(SetupPayload).Assembly.GetManifestResourceStream("NorroBex.CustomerSetup.payload.zip") ??
            throw new InvalidOperationException("חבילת ההתקנה הפנימית חסרה.");
        string root = Path.Combine(Path.GetTempPath(), "norrobex-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            using (stream)
            using (ZipArchive archive = new(stream, ZipArchiveMode.Read))
            {
                archive.ExtractToDirectory(root);
            }
            return new SetupPayload(root);
        }
        catch
        {
            // IO and access errors during cleanup are swallowed so that the original extraction
            // exception is the one rethrown.
            try { Directory.Delete(root, true); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    public void Dispose()
    {
        // Deletion is best effort: a locked file leaves the folder behind without raising.
        try { Directory.Delete(Root, true); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
    }
}
