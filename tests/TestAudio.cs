using System.Diagnostics;

namespace LufsUnifier.Tests;

/// <summary>Makes audio files with the machine's ffmpeg, in a temporary folder removed on Dispose.</summary>
public sealed class TestAudio : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("lufs_tests_").FullName;

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// Writes <paramref name="name"/> from ffmpeg's lavfi <paramref name="source"/> (e.g.
    /// "sine=frequency=440:duration=2"), with the extra output arguments given, and returns its path.
    /// </summary>
    public string Make(string name, string source, params string[] outputArgs)
    {
        var path = PathOf(name);
        Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", source, .. outputArgs, path]);
        return path;
    }

    /// <summary>Runs a tool to its end and returns its standard output; a non-zero exit fails the test.</summary>
    public static string Run(string tool, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool} failed: {stderr.Result}");
        return stdout;
    }

    /// <summary>One stream property as ffprobe reports it, e.g. "sample_rate" or "codec_name".</summary>
    public static string Probe(string path, string entry) =>
        Run("ffprobe", ["-v", "error", "-select_streams", "a:0", "-show_entries", "stream=" + entry,
            "-of", "default=nw=1:nk=1", path]).Trim();

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
