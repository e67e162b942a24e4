/*
 * Checks FileUtils.SafeDeleteDirectory on a real tree. A nested folder holding a file is removed
 * and the call returns true. If a file inside carries Linux's immutable attribute, the call
 * returns false and the folder stays. The test relies on the chattr command.
 */
using System.Diagnostics;
using LufsUnifier.Core;
using Xunit;

namespace LufsUnifier.Tests;

public class FileUtilsTests
{
    [Fact]
    public void SafeDeleteDirectory_RemovesTreeAndReportsWhatStays()
    {
        var root = Directory.CreateTempSubdirectory("lufs_delete_").FullName;
        var nested = Directory.CreateDirectory(Path.Combine(root, "run", "trimmed")).FullName;
        File.WriteAllText(Path.Combine(nested, "a.wav"), "x");
        Assert.True(FileUtils.SafeDeleteDirectory(Path.Combine(root, "run")));
        Assert.False(Directory.Exists(Path.Combine(root, "run")));

        // An immutable file (Linux chattr) cannot be removed, even by root: the folder stays.
        var locked = Path.Combine(root, "locked.wav");
        File.WriteAllText(locked, "x");
        Chattr("+i", locked);
        try
        {
            Assert.False(FileUtils.SafeDeleteDirectory(root));
            Assert.True(Directory.Exists(root));
        }
        finally
        {
            // The flag must be cleared before Directory.Delete, otherwise the cleanup itself would
            // fail on the immutable file.
            Chattr("-i", locked);
            Directory.Delete(root, true);
        }
    }

    private static void Chattr(string flag, string path)
    {
        // Setting or clearing the immutable flag needs privileges; a non-zero exit fails the test
        // here rather than later.
        using var process = Process.Start("chattr", [flag, path]);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
