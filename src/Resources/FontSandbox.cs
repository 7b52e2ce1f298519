using System.ComponentModel;
using System.Diagnostics;

namespace NetReporter.Resources;

/// <summary>
/// Zkušební načtení řezů písma v odděleném procesu (fontconfig <c>fc-scan</c>) před registrací:
/// když parser písma spadne nebo zamrzne, nezasáhne to proces renderu.
/// </summary>
internal sealed class FontSandbox
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Each face is written to a temporary file and scanned by its own process; the first
    /// face that is not usable decides the result.</summary>
    public FontProbeResult Probe(IList<byte[]> faces)
    {
        foreach (var face in faces)
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, face);
                var result = ProbeFile(path);
                if (!result.IsUsable) return result;
            }
            finally
            {
                File.Delete(path);
            }
        }
        return new FontProbeResult(FontProbeStatus.Usable);
    }

    private static FontProbeResult ProbeFile(string path)
    {
        var start = new ProcessStartInfo("fc-scan") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("--format=%{family}\n");
        start.ArgumentList.Add(path);
        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Win32Exception)
        {
            return new FontProbeResult(FontProbeStatus.Unavailable, "program fc-scan pro ověření písma není k dispozici");
        }
        using (process)
        {
            var outputTask = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Timeout))
            {
                process.Kill();
                return new FontProbeResult(FontProbeStatus.TimedOut, "ověření písma v odděleném procesu nedoběhlo včas");
            }
            // fc-scan exits with 1 when the file holds no font it can read; any other failure
            // (a crash included) is a failed load.
            return process.ExitCode switch
            {
                0 when outputTask.Result.Trim().Length > 0 => new FontProbeResult(FontProbeStatus.Usable),
                0 or 1 => new FontProbeResult(FontProbeStatus.Rejected, "obsah není písmo, které jde načíst"),
                _ => new FontProbeResult(FontProbeStatus.Failed, "načtení písma v odděleném procesu selhalo"),
            };
        }
    }
}
