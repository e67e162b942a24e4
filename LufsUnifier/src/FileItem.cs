namespace LufsUnifier;

/// <summary>
/// ファイルリストの1項目。リストには FullPath を表示する。
/// </summary>
public class FileItem
{
    public FileItem(string fullPath)
    {
        FullPath = fullPath;
    }

    /// <summary>ファイルのフルパス</summary>
    public string FullPath { get; }
}
