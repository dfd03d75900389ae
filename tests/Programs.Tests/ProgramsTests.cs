/*
 * Tests two command-line MD5 tools by launching their built executables under mono in a temporary
 * folder and comparing what they write with hashes computed here. Exe finds each tool's net48
 * build through the test assembly's configuration folder. Run starts the tool with redirected
 * output and returns its exit code and text. MakeFolder lays out a small tree with one nested
 * file. Dispose deletes the temporary folder along with everything the programs wrote.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Programs.Tests;

// Runs the built exes under mono with MONO_IOMAP=all, as the README starts them, in temporary
// folders of files written here. The programs call Environment.Exit, so they run as processes.
public class ProgramsTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("md5-programs-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    static string Exe(string name)
    {
        // The test assembly sits in tests/Programs.Tests/bin/<configuration>/net10.0.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Five parent steps climb from net10.0 past bin, the project folder and tests to the
        // repository root, then descend into src; a Debug test build finds
        // src/MD5Generater/bin/Debug/net48/MD5Generater.exe.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src", name, "bin", configuration, "net48", name + ".exe"));
    }

    static (int Code, string Output) Run(string exe, string workDir, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = workDir, RedirectStandardOutput = true };
        start.Environment["MONO_IOMAP"] = "all";
        // ArgumentList hands each argument over as its own item, so paths with spaces need no
        // quoting.
        start.ArgumentList.Add(exe);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        // Output is read to its end before waiting, so a full pipe cannot stall the child; the
        // assertion then fails the test if the program runs past 60 seconds.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output);
    }

    static string Md5(string path) => Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path)));

    string MakeFolder()
    {
        var d = Path.Combine(temp, "d");
        Directory.CreateDirectory(Path.Combine(d, "sub"));
        File.WriteAllText(Path.Combine(d, "b.txt"), "bee");
        // a.txt is written after b.txt, yet the list assertion below still expects a.txt first.
        File.WriteAllText(Path.Combine(d, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(d, "sub", "c.txt"), "world");
        return d;
    }

    [Fact]
    public void Generater_Folder_ListsRelativeNamesAndSkipsItsOwnList()
    {
        var d = MakeFolder();
        // The second run, given with a trailing separator, finds the first run's list in place.
        foreach (var given in new[] { "d", "d/" })
        {
            var (code, _) = Run(Exe("MD5Generater"), temp, given);

            Assert.Equal(0, code);
            // Each line is the lowercase hash, a space, an asterisk and the folder-relative path
            // with forward slashes; d.md5 itself stays out of the list even on the second run.
            Assert.Equal(new[] { Md5(Path.Combine(d, "a.txt")) + " *a.txt", Md5(Path.Combine(d, "b.txt")) + " *b.txt", Md5(Path.Combine(d, "sub", "c.txt")) + " *sub/c.txt" },
                File.ReadAllLines(Path.Combine(d, "d.md5")));
        }
        Directory.Move(d, Path.Combine(temp, "d2"));
        // The folder has been moved away from where the list was made, so this passing check shows
        // entries resolve against the list's own folder.
        Assert.Equal(0, Run(Exe("MD5Generater"), temp, "d2/d.md5", "-check").Code);
    }

    [Fact]
    public void Generater_SingleFile_WritesListBesideIt()
    {
        var file = Path.Combine(temp, "x.bin");
        File.WriteAllText(file, "data");

        Run(Exe("MD5Generater"), temp, "x.bin");

        Assert.Equal(new[] { Md5(file) + " *x.bin" }, File.ReadAllLines(file + ".md5"));
    }

    [Fact]
    public void Generater_Check_ReadsWindowsListsAndFails()
    {
        var d = MakeFolder();
        var list = Path.Combine(d, "d.md5");
        // An uppercase hash, a backslash path and a CRLF ending must all still check as passing.
        File.WriteAllText(list, Md5(Path.Combine(d, "sub", "c.txt")).ToUpperInvariant() + " *sub\\c.txt\r\n");
        var (code, output) = Run(Exe("MD5Generater"), temp, list, "-check");
        Assert.Equal(0, code);
        Assert.Contains("RESULT=PASS", output);

        // Regenerating replaces the hand-written list, then one file changes and one disappears,
        // which must give code 255 and both failure messages.
        Run(Exe("MD5Generater"), temp, d);
        File.WriteAllText(Path.Combine(d, "a.txt"), "changed");
        File.Delete(Path.Combine(d, "b.txt"));
        (code, output) = Run(Exe("MD5Generater"), temp, list, "-check");
        Assert.Equal(255, code);
        Assert.Contains("File check fail, path = ", output);
        Assert.Contains("File not exist, path = ", output);
        Assert.Contains("RESULT=FAIL", output);
    }

    [Theory]
    [InlineData("list.txt", "The check md5 file extension type is not '.md5', please check!")]
    [InlineData("missing.md5", "The check md5 path does not exist, please check!")]
    public void Generater_Check_RefusesBadListPaths(string list, string message)
    {
        File.WriteAllText(Path.Combine(temp, "list.txt"), "");

        var (code, output) = Run(Exe("MD5Generater"), temp, list, "-check");

        // A wrong extension and a missing list both end with code 157.
        Assert.Equal(157, code);
        Assert.Contains(message, output);
    }

    [Fact]
    public void Generater_CheckDebug_WritesLogBesideExe()
    {
        var exe = Path.Combine(temp, "MD5Generater.exe");
        // Running a copy in the temporary folder puts the log folder under temp, since the log is
        // written beside the executable.
        File.Copy(Exe("MD5Generater"), exe);
        MakeFolder();
        Run(exe, temp, "d");

        Run(exe, temp, Path.Combine(temp, "d", "d.md5"), "-check", "-debug");

        var log = File.ReadAllText(Path.Combine(temp, "log", "log.txt"));
        Assert.Contains("File check pass, path = ", log);
        Assert.Contains("RESULT=PASS", log);
    }

    [Fact]
    public void Generater_NoArguments_ReportsEmptyArgs()
    {
        Assert.Contains("error : Empty args", Run(Exe("MD5Generater"), temp).Output);
    }

    [Fact]
    public void Generator_HashesEachFileOfTheWorkingFolder()
    {
        File.Copy(Exe("MD5Generator"), Path.Combine(temp, "MD5Generator.exe"));
        File.WriteAllText(Path.Combine(temp, "a.txt"), "one");
        File.WriteAllText(Path.Combine(temp, "b.bin"), "two");
        // x.md5 must be skipped, so no x.md5.md5 appears and the count stays at 2.
        File.WriteAllText(Path.Combine(temp, "x.md5"), "old");

        var (_, output) = Run(Path.Combine(temp, "MD5Generator.exe"), temp);

        // The copied executable is not counted either; each hash goes uppercase and alone into its
        // own name.md5 file.
        Assert.Contains("Generated MD5 hash for 2 files", output);
        Assert.Equal(Md5(Path.Combine(temp, "a.txt")).ToUpperInvariant(), File.ReadAllText(Path.Combine(temp, "a.txt.md5")));
        Assert.Equal(Md5(Path.Combine(temp, "b.bin")).ToUpperInvariant(), File.ReadAllText(Path.Combine(temp, "b.bin.md5")));
        Assert.False(File.Exists(Path.Combine(temp, "x.md5.md5")));
        Assert.False(File.Exists(Path.Combine(temp, "MD5Generator.exe.md5")));
    }
}
