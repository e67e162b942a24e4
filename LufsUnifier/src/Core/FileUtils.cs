using System.IO;

namespace LufsUnifier.Core;

/// <summary>
/// ファイル操作のユーティリティ。
/// </summary>
public static class FileUtils
{
    /// <summary>
    /// フォルダを中身ごと削除する。削除できなかった場合も例外は投げず、フォルダが無くなったかどうかを返す。
    /// </summary>
    public static bool SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still in use or protected leaves the folder behind; the result reports it.
        }

        return !Directory.Exists(path);
    }
}
