/*
 * Runs end-to-end tests of the launcher as real processes. Each test gets its own temporary folder
 * holding a source file set, one or more published feeds, and a game folder containing
 * TelbeRia.exe. Publish builds a feed from the files folder with a bash script. Verify runs the
 * launcher with --verify and reports its exit code plus any patch-error.txt text. The play tests
 * click the visible window with xdotool while a python admission script runs. Every process goes
 * through Start, so Dispose can stop any still running before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the launcher as built under Mono, in a temporary game folder beside feeds that the stand-in
// publisher makes from a small folder of game files.
public sealed class LauncherTests : IDisposable {
    /// <summary>
    /// Both executables are copied from the test output folder, so they must be built beside the
    /// tests.
    /// </summary>
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly List<Process> started = new List<Process>();
    string Files => Path.Combine(dir, "files");
    string Feed => Path.Combine(dir, "PatchFeed");
    string Game => Path.Combine(dir, "Game");

    public LauncherTests() {
        Directory.CreateDirectory(Path.Combine(Files, "data"));
        Directory.CreateDirectory(Game);
        File.Copy(Path.Combine(Output, "DalriVia.exe"), Path.Combine(Files, "DalriVia.exe"));
        File.WriteAllText(Path.Combine(Files, "data", "map.txt"), "map");
        File.WriteAllText(Path.Combine(Files, "notes.txt"), "notes");
        File.Copy(Path.Combine(Output, "TelbeRia.exe"), Path.Combine(Game, "TelbeRia.exe"));
    }

    public void Dispose() {
        // Survivors are killed and waited for before the delete, since a running process may still
        // hold files in dir; using disposes every handle, including those already exited.
        foreach (var process in started) using (process) if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        Directory.Delete(dir, true);
    }

    Process Start(string file, string arguments, string folder, bool readOutput = false) {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = readOutput };
        // MONO_IOMAP=all asks Mono to map path case and separators for every process started here.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        var process = Process.Start(info);
        started.Add(process);
        return process;
    }

    static string Stubs() {
        string folder = Output;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return Path.Combine(folder, "stubs");
    }

    void Publish(string feed, long version, string admission = "") {
        // admission is passed unquoted and is empty by default, so the script then receives only
        // three arguments.
        var publisher = Start("bash", $"\"{Stubs()}/publish.sh\" \"{Files}\" \"{feed}\" {version} {admission}", dir);
        publisher.WaitForExit();
        Assert.Equal(0, publisher.ExitCode);
    }

    string Verify() {
        var launcher = Start("mono", "TelbeRia.exe --verify", Game);
        launcher.WaitForExit();
        string error = Path.Combine(Game, "patch-error.txt");
        // A refused check reads, for example, "exit 1: Invalid release path.", the form
        // VerifyRefuses compares against.
        return "exit " + launcher.ExitCode + (File.Exists(error) ? ": " + File.ReadAllText(error) : "");
    }

    [Fact]
    public void VerifyInstallsTheReleaseThenReplacesOnlyTheChangedFile() {
        Publish(Feed, 1);
        Assert.Equal("exit 0", Verify());
        string[] names = { "DalriVia.exe", "data/map.txt", "notes.txt" };
        foreach (string name in names)
            Assert.Equal(File.ReadAllBytes(Path.Combine(Files, name)), File.ReadAllBytes(Path.Combine(Game, name)));
        Assert.Equal("1", File.ReadAllText(Path.Combine(Game, ".patch-version")));

        // Back-dating the installed files shows which ones the second verify rewrites: only
        // map.txt changes, so the other two must keep this time.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        foreach (string name in names) File.SetLastWriteTimeUtc(Path.Combine(Game, name), old);
        File.WriteAllText(Path.Combine(Files, "data", "map.txt"), "new map");
        Publish(Feed, 2);
        Assert.Equal("exit 0", Verify());
        Assert.Equal("new map", File.ReadAllText(Path.Combine(Game, "data", "map.txt")));
        Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(Game, "DalriVia.exe")));
        Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(Game, "notes.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(Game, ".patch-version")));
    }

    [Theory]
    [InlineData("signature", "Release signature verification failed.")]
    [InlineData("rollback", "An older release was received.")]
    [InlineData("unlisted file", "Move this unlisted file out of your game folder: extra.txt")]
    [InlineData("invalid path", "Invalid release path.")]
    [InlineData("duplicate path", "Duplicate file entry.")]
    [InlineData("no game", "Release has no game executable.")]
    [InlineData("object hash", "File verification failed: notes.txt")]
    [InlineData("http source", "The patch source requires HTTPS.")]
    [InlineData("http admission", "Release needs a secure login endpoint.")]
    public void VerifyRefuses(string rule, string error) {
        // Edits before Publish change the source files so the feed itself is bad; edits after it
        // change the published feed or the game folder.
        if (rule == "invalid path") File.WriteAllText(Path.Combine(Files, "bad+name.txt"), "");
        if (rule == "duplicate path") File.WriteAllText(Path.Combine(Files, "NOTES.txt"), "");
        if (rule == "no game") File.Delete(Path.Combine(Files, "DalriVia.exe"));
        Publish(Feed, 5, rule == "http admission" ? "http://login.example/ticket" : "");
        string release = Path.Combine(Feed, "release.txt");
        // Editing the release text after publishing changes its version from 5 to 6, so it no
        // longer matches what was signed.
        if (rule == "signature") File.WriteAllText(release, File.ReadAllText(release).Replace("DalriVia\t5", "DalriVia\t6"));
        // Recording 6 as installed makes the published release 5 an older one.
        if (rule == "rollback") File.WriteAllText(Path.Combine(Game, ".patch-version"), "6");
        if (rule == "unlisted file") File.WriteAllText(Path.Combine(Game, "extra.txt"), "");
        if (rule == "http source") File.WriteAllText(Path.Combine(Game, "patch-source.txt"), "http://patches.example/feed");
        // Objects are found by their content, and the notes.txt object gets different bytes of the
        // same length.
        if (rule == "object hash") foreach (string path in Directory.GetFiles(Path.Combine(Feed, "objects")))
            if (File.ReadAllText(path) == "notes") File.WriteAllText(path, "nodes");
        Assert.Equal("exit 1: " + error, Verify());
    }

    static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port, which is then released for the admission
        // script to bind.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Opens the launcher in the display of the test run, waits for its check to end, and clicks PLAY NOW.
    Process OpenAndPlay() {
        var launcher = Start("mono", "TelbeRia.exe", Game);
        // .patch-version is written last in the check, just before the launcher offers PLAY NOW.
        for (int tries = 0; tries < 300 && !File.Exists(Path.Combine(Game, ".patch-version")); ++tries) Thread.Sleep(100);
        // The loop gives up after 300 tries of 100 ms, about 30 seconds, and goes on either way;
        // this wait gives the window time after the file appears.
        Thread.Sleep(2000);
        // The click lands at a fixed point inside the first window with this title, so it depends
        // on the launcher's layout.
        Start("xdotool", "search --name \"DalriVia Launcher\" mousemove --window %1 771 538 click 1", dir).WaitForExit();
        return launcher;
    }

    [Fact]
    public void PlayNowStartsTheGameWithAnIssuedTicketAndClosesWhenItEnds() {
        int port = FreePort();
        Publish(Feed, 7, $"http://127.0.0.1:{port}/ticket");
        var admission = Start("python3", $"\"{Stubs()}/admission.py\" \"{Feed}\" {port}", dir, true);
        // The launcher must close by itself within 30 seconds once the game ends.
        Assert.True(OpenAndPlay().WaitForExit(30000));
        admission.Kill();
        // The admission script prints the ticket it issued, and the game's log.txt must hold
        // exactly that text.
        string ticket = admission.StandardOutput.ReadToEnd();
        Assert.NotEmpty(ticket);
        Assert.Equal(ticket, File.ReadAllText(Path.Combine(Game, "log.txt")));
    }

    [Fact]
    public void PlayNowStartsNoGameWhenAdmissionIsRefused() {
        int port = FreePort();
        Publish(Feed, 7, $"http://127.0.0.1:{port}/ticket");
        string other = Path.Combine(dir, "OtherFeed");
        Publish(other, 8, $"http://127.0.0.1:{port}/ticket");
        // The admission script serves the other feed, not the one the game installed, so the
        // launcher's request is refused.
        Start("python3", $"\"{Stubs()}/admission.py\" \"{other}\" {port}", dir);
        // False means the launcher is still open after 5 seconds; Dispose then kills it.
        Assert.False(OpenAndPlay().WaitForExit(5000));
        Assert.False(File.Exists(Path.Combine(Game, "log.txt")));
    }
}
