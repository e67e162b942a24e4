using System.Diagnostics;
using System.IO;

namespace LufsUnifier.Core;

/// <summary>
/// Runs ffmpeg and ffprobe as child processes with a timeout. Each tool is taken from the
/// executable's folder when present there, otherwise by name from PATH.
/// </summary>
public class FfmpegService
{
    private readonly string _ffmpegPath = Locate("ffmpeg");
    private readonly string _ffprobePath = Locate("ffprobe");

    /// <summary>
    /// Runs "ffmpeg -version". Available gives "FFmpeg: " and the first output line up to its
    /// copyright notice; otherwise false and the reason, which the caller shows as a warning.
    /// </summary>
    public (bool available, string version) CheckAvailability()
    {
        try
        {
            var (exitCode, stdout, stderr) = RunFfmpeg(["-version"], Constants.DefaultFfmpegCheckTimeout);
            if (exitCode != 0)
            {
                return (false, $"FFmpeg check failed (exit code {exitCode}): {stderr.Trim()}");
            }

            string firstLine = stdout.Split('\n')[0].Trim();
            int copyright = firstLine.IndexOf(" Copyright", StringComparison.Ordinal);
            return (true, "FFmpeg: " + (copyright > 0 ? firstLine[..copyright] : firstLine));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws this when the executable is neither beside the program nor on PATH.
            return (false, "FFmpeg not found. Place ffmpeg next to the program or add it to PATH.");
        }
    }

    public (int exitCode, string stdout, string stderr) RunFfmpeg(IEnumerable<string> args, int timeoutSeconds) =>
        Run(_ffmpegPath, args, timeoutSeconds);

    public (int exitCode, string stdout, string stderr) RunFfprobe(IEnumerable<string> args, int timeoutSeconds) =>
        Run(_ffprobePath, args, timeoutSeconds);

    // A run past the timeout is killed and reported with exit code -1.
    private static (int exitCode, string stdout, string stderr) Run(string tool, IEnumerable<string> args, int timeoutSeconds)
    {
        var info = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info)!;
        // Both pipes are drained concurrently so a full stderr buffer cannot stall the tool.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            return (-1, stdout.Result, $"{Path.GetFileName(tool)} timed out after {timeoutSeconds} s");
        }

        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    private static string Locate(string name)
    {
        string local = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
        return File.Exists(local) ? local : name;
    }
}
