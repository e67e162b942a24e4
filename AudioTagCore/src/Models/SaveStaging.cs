using System.IO;

namespace AudioTagCore.Models;

/// <summary>
/// The work copy a save writes when the audio data would move, so the original stays whole until
/// the finished copy replaces it.
/// </summary>
public static class SaveStaging
{
    /// <summary>
    /// Copies the file to a uniquely named file in the same folder and returns its path. The
    /// extension is kept, because TagLib# picks the file type by it.
    /// </summary>
    public static string CreateWorkCopy(string path)
    {
        var work = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            $"{Path.GetFileNameWithoutExtension(path)}.{Guid.NewGuid():N}.work{Path.GetExtension(path)}");
        File.Copy(path, work);
        return work;
    }

    /// <summary>Replaces the original with the work copy; the work copy's name is gone afterwards.</summary>
    public static void Commit(string workPath, string path) => File.Replace(workPath, path, null);

    /// <summary>Deletes the file if it exists; errors are ignored.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }
}
