/*
 * Runs the client end to end: each test gets a temporary folder holding the client and the Flash
 * player, plus a config that points at a game server started on two free ports. The client then
 * runs under mono, and the tests read its X windows with xwininfo or type into them with xdotool.
 * The constructor blocks until the server's HTTP port accepts connections. Dispose kills whatever
 * is still running before it deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Runs WarriorsClient.exe under mono as its users do, in a folder of its own with the stand-in
// FlashPlayer.exe, against the stand-in game server on free ports. Mono names each control's X
// window after its text, so xwininfo reads the window and xdotool types into it.
public sealed class LauncherTests : IDisposable {
    static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own ports, folder and
    /// server.
    /// </summary>
    readonly int gamePort = FreePort();
    readonly int httpPort = FreePort();
    readonly Process server;
    /// <summary>
    /// Holds the client process a test started most recently, so that Dispose can stop it. Check
    /// and the loop in BadSetupShowsDialogAndFailsCheck reuse this field.
    /// </summary>
    Process launcher;

    public LauncherTests() {
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "WarriorsClient.exe", "FlashPlayer.exe" }) {
            File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
        }
        // The default config is valid, and tests that need a faulty one overwrite it before they
        // launch the client.
        WriteConfig("127.0.0.1", gamePort, "http://127.0.0.1:" + httpPort);
        server = Run("mono", "\"" + Path.Combine(built, "GameServer.exe") + "\" " + gamePort + " " + httpPort);
        // Only the HTTP port is probed, every 200 ms for about 20 seconds.
        WaitUntil(() => {
            try { new TcpClient("127.0.0.1", httpPort).Close(); return true; } catch (SocketException) { return false; }
        }, "the stand-in game server");
    }

    public void Dispose() {
        // Each process is waited on after Kill, so the folder is no longer in use when it is
        // deleted.
        foreach (Process process in new[] { server, launcher }) {
            if (process != null && !process.HasExited) {
                process.Kill();
                process.WaitForExit();
            }
        }
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("hero_01", true)]
    [InlineData("bad name", false)]
    public void WindowShowsConfigAndRestoresOnlyValidAccount(string saved, bool restored) {
        // The trailing newline must be dropped before a valid name is restored.
        File.WriteAllText(Path.Combine(folder, "last-account.txt"), saved + "\n");
        launcher = Run("mono", "WarriorsClient.exe");
        // The status line is the last control made, so the others stand by then.
        string window = WaitForWindow("127.0.0.1:" + gamePort);
        Assert.Contains("\"测试一服\":", window);
        Assert.Contains("\"进入游戏\":", window);
        // A control shows in the tree only under its own text, so the saved name appears exactly
        // when the client accepts it.
        Assert.Equal(restored, window.Contains("\"" + saved + "\":"));
    }

    [Fact]
    public void BadSetupShowsDialogAndFailsCheck() {
        string http = "http://127.0.0.1:" + httpPort;
        // Every pass rewrites the whole config, so the faults do not pile up. "flash" comes last
        // because the player it deletes is never restored.
        foreach (string fault in new[] { "host", "port", "url", "flash" }) {
            WriteConfig(fault == "host" ? "127.0.0.1 x" : "127.0.0.1", fault == "port" ? 0 : gamePort, fault == "url" ? "ftp://127.0.0.1/" : http);
            if (fault == "flash") File.Delete(Path.Combine(folder, "FlashPlayer.exe"));
            Assert.Equal(1, Check());
            launcher = Run("mono", "WarriorsClient.exe");
            Assert.DoesNotContain("测试一服", WaitForWindow("刀剑无双"));
            // The window does not close by itself, so each pass kills it before the next config is
            // written.
            launcher.Kill();
            launcher.WaitForExit();
        }
    }

    [Fact]
    public void CheckPassesAgainstGameServerOnly() {
        Assert.Equal(0, Check());
        string http = "http://127.0.0.1:" + httpPort;
        // This listener answers any HTTP request with a bare versions document, and the check must
        // still fail.
        WriteConfig("127.0.0.1", gamePort, "http://127.0.0.1:" + Answer("HTTP/1.0 200 OK\r\n\r\n<versions/>"));
        Assert.Equal(1, Check());
        // Here the game port answers with a policy reply ended by a zero byte.
        WriteConfig("127.0.0.1", Answer("<policy/>\0"), http);
        Assert.Equal(1, Check());
        WriteConfig("127.0.0.1", FreePort(), http);
        Assert.Equal(1, Check());
    }

    [Fact]
    public void EnterStartsFlashPlayerWithLoaderUrl() {
        launcher = Run("mono", "WarriorsClient.exe");
        WaitForWindow("127.0.0.1:" + gamePort);
        Run("xdotool", "type hero_01").WaitForExit();
        Run("xdotool", "key Return").WaitForExit();
        Assert.True(launcher.WaitForExit(30000), "the window did not close");
        Assert.Equal("http://127.0.0.1:" + httpPort + "/GameLoader.swf?account=hero_01&ip=127.0.0.1&port=" + gamePort +
            "&url=http%3A%2F%2F127.0.0.1%3A" + httpPort + "%2F&language=zh_CN&platform=local&gameid=djws&server=1",
            launcher.StandardOutput.ReadToEnd().Trim());
        Assert.Equal("hero_01", File.ReadAllText(Path.Combine(folder, "last-account.txt")).Trim());
    }

    [Fact]
    public void EnterRefusesBadAccountThenReportsFailedCheck() {
        // With the server stopped, the later check fails and the failure dialog appears.
        server.Kill();
        server.WaitForExit();
        launcher = Run("mono", "WarriorsClient.exe");
        WaitForWindow("127.0.0.1:" + gamePort);
        Run("xdotool", "type \"bad name\"").WaitForExit();
        Run("xdotool", "key Return").WaitForExit();
        WaitForWindow("账号请使用 1–24 位字母、数字或下划线。");
        // "bad " passes the rule once trimmed, so the check runs and finds no server.
        Run("xdotool", "key --repeat 4 BackSpace Return").WaitForExit();
        Assert.Contains("\"连接失败\":", WaitForWindow("连接失败，请检查网络和服务器状态。"));
        launcher.Kill();
        // The failed check printed nothing and did not save the account.
        Assert.Equal("", launcher.StandardOutput.ReadToEnd());
        Assert.False(File.Exists(Path.Combine(folder, "last-account.txt")));
    }

    /// <summary>
    /// Built by concatenation, so host and url must not contain quotes.
    /// </summary>
    void WriteConfig(string host, int port, string url) {
        File.WriteAllText(Path.Combine(folder, "client-config.json"), "{\"gameHost\":\"" + host + "\",\"gamePort\":" + port +
            ",\"resourceBaseUrl\":\"" + url + "\",\"serverName\":\"测试一服\"}");
    }

    /// <summary>
    /// Runs the client's headless check and returns its exit code, which these tests expect to be 0
    /// on a pass and 1 on a fail.
    /// </summary>
    int Check() {
        launcher = Run("mono", "WarriorsClient.exe --check");
        Assert.True(launcher.WaitForExit(30000), "--check did not finish");
        return launcher.ExitCode;
    }

    string WaitForWindow(string text) {
        string windows = "";
        // xwininfo prints each window as id "name":, so the quoted text followed by a colon
        // matches a window with exactly that name. The full listing is returned so that callers
        // can look for other controls in it.
        WaitUntil(() => (windows = Run("xwininfo", "-root -tree").StandardOutput.ReadToEnd()).Contains("\"" + text + "\":"), text);
        return windows;
    }

    Process Run(string file, string arguments) {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false };
        start.RedirectStandardOutput = true;
        start.StandardOutputEncoding = Encoding.UTF8;
        return Process.Start(start);
    }

    /// <summary>
    /// Calls done up to 101 times with 100 pauses of 200 ms, about 20 seconds in all, then throws.
    /// </summary>
    static void WaitUntil(Func<bool> done, string what) {
        for (int tries = 0; !done(); tries++) {
            if (tries == 100) throw new TimeoutException("waited in vain for " + what);
            Thread.Sleep(200);
        }
    }

    // Answers each connection with a fixed reply once the request has come: an HTTP head, or a
    // policy request up to its zero byte.
    static int Answer(string reply) {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() => {
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    NetworkStream stream = client.GetStream();
                    string request = "";
                    int value;
                    while (!request.EndsWith("\r\n\r\n") && (value = stream.ReadByte()) > 0) request += (char)value;
                    // reply.Length equals the byte count only because every reply is ASCII.
                    stream.Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                }
            }
        }) { IsBackground = true }.Start();
        // The listener is never stopped; its background thread ends with the test process.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Port 0 makes the system choose a free port. It is released at once so that a child process
    /// can bind it.
    /// </summary>
    static int FreePort() {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
