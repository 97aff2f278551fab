using System.Diagnostics;

namespace QuaraNo.Common.Pdf;

/// <summary>
/// Runs Ghostscript (gs) to check PDFs before they are printed.
/// </summary>
public static class GhostscriptHelper
{
    /// <summary>
    /// True when gs starts and exits cleanly.
    /// </summary>
    public static bool Available()
    {
        try
        {
            return Run("--version").ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Interprets the whole file without output; throws with Ghostscript's message when gs rejects
    /// it. Without -dPDFSTOPONERROR gs repairs or skips a broken PDF and exits 0.
    /// </summary>
    public static void ValidatePdf(string path)
    {
        var result = Run("-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-dPDFSTOPONERROR", "-sDEVICE=nullpage", path);
        if (result.ExitCode != 0)
        {
            throw new Exception($"Ghostscript rejected {path}: {result.Output.Trim()}");
        }
    }

    private static (int ExitCode, string Output) Run(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("gs", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout.Result + stderr);
    }
}
