/*
 * Reports a setup component that exited with a failing code. It keeps the full executable path and
 * the exit code, while its message shows only the file name.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NorroBex.Shared;

namespace NorroBex.CustomerSetup;

public sealed class SetupProcessException : Exception
{
    public int ExitCode { get; }
    public string Executable { get; }

    public SetupProcessException(string executable, int exitCode)
        : base($"רכיב ההתקנה {System.IO.Path.GetFileName(executable)} הסתיים בקוד {exitCode}.")
    {
        Executable = executable;
        ExitCode = exitCode;
    }
}
