/*
 * Reads client-config.json beside the executable and shows a small window that asks for an account
 * name. On submit it checks the resource server and the game server, then starts FlashPlayer.exe
 * with a loader URL. The constructor throws if the config or the player executable is bad, so Main
 * catches construction errors too. CheckGame first does an HTTP GET of versions.xml, then a TCP
 * policy-file exchange, and throws on any failure. With "--check" as the first argument, Main runs
 * CheckGame alone and shows no window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// JavaScriptSerializer fills these properties by name, so they must match the JSON keys in
/// client-config.json.
/// </summary>
public sealed class ClientConfig {
    public string gameHost { get; set; }
    public int gamePort { get; set; }
    public string resourceBaseUrl { get; set; }
    public string serverName { get; set; }
}

public sealed class WarriorsClient : Form {
    readonly TextBox account = new TextBox();
    readonly Label status = new Label();
    readonly Button enter = new Button();
    readonly string directory = AppDomain.CurrentDomain.BaseDirectory;
    ClientConfig config;

    [STAThread]
    public static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            WarriorsClient client = new WarriorsClient();
            // Check mode returns normally on success, which gives exit code 0.
            if (args.Length > 0 && args[0] == "--check") {
                client.CheckGame();
                return;
            }
            Application.Run(client);
        } catch (Exception exception) {
            // The client is built before the mode check, so config errors also land here and end
            // check mode with code 1 instead of a dialog.
            if (args.Length > 0 && args[0] == "--check") {
                Environment.Exit(1);
            }
            MessageBox.Show(exception.Message, "刀剑无双", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public WarriorsClient() {
        Text = "刀剑无双 · 客户端";
        ClientSize = new System.Drawing.Size(500, 315);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        config = new JavaScriptSerializer().Deserialize<ClientConfig>(File.ReadAllText(Path.Combine(directory, "client-config.json"), Encoding.UTF8));
        Uri resourceUri;
        // The host may hold only letters, digits, dots and hyphens. The port must be 1–65535, and
        // the resource URL must be absolute http or https. The `?? ""` makes a missing host fail
        // the regex rather than throw.
        if (config == null || !Regex.IsMatch(config.gameHost ?? "", "^[A-Za-z0-9.-]+$") || config.gamePort < 1 || config.gamePort > 65535 || !Uri.TryCreate(config.resourceBaseUrl, UriKind.Absolute, out resourceUri) || (resourceUri.Scheme != "http" && resourceUri.Scheme != "https")) {
            throw new InvalidOperationException("client-config.json 中的服务器地址或端口无效。");
        }
        if (!config.resourceBaseUrl.EndsWith("/")) {
            config.resourceBaseUrl += "/";
        }
        if (!File.Exists(Path.Combine(directory, "FlashPlayer.exe"))) {
            throw new FileNotFoundException("请把 FlashPlayer.exe 与启动器放在同一目录。");
        }

        Label title = new Label { Text = config.serverName, Left = 28, Top = 24, Width = 445, Height = 32, Font = new System.Drawing.Font(Font.FontFamily, 18F) };
        Label accountLabel = new Label { Text = "游戏账号", Left = 30, Top = 83, Width = 150, Height = 25 };
        account.SetBounds(30, 111, 438, 30);
        account.MaxLength = 24;
        Label help = new Label { Text = "1–24 位字母、数字、下划线。新账号进入后创建角色。", Left = 30, Top = 151, Width = 440, Height = 25, ForeColor = System.Drawing.Color.DimGray };
        enter.Text = "进入游戏";
        enter.SetBounds(30, 191, 438, 42);
        enter.Click += OnEnter;
        status.Text = config.gameHost + ":" + config.gamePort;
        status.SetBounds(30, 249, 440, 40);
        status.ForeColor = System.Drawing.Color.DimGray;
        Controls.AddRange(new Control[] { title, accountLabel, account, help, enter, status });
        AcceptButton = enter;

        // A saved name is restored only if it still passes ValidAccount. Trim strips the newline
        // that OnEnter writes.
        string accountFile = Path.Combine(directory, "last-account.txt");
        if (File.Exists(accountFile)) {
            string saved = File.ReadAllText(accountFile).Trim();
            if (ValidAccount(saved)) account.Text = saved;
        }
    }

    static bool ValidAccount(string value) {
        // For example, "hero_01" passes, while an empty name or a 25-character name fails. Saved
        // and typed names share this rule.
        return Regex.IsMatch(value, "^[A-Za-z0-9_]{1,24}$");
    }

    void CheckGame() {
        HttpWebRequest versionRequest = (HttpWebRequest)WebRequest.Create(config.resourceBaseUrl + "versions.xml");
        versionRequest.Timeout = 7000;
        versionRequest.Method = "GET";
        using (HttpWebResponse response = (HttpWebResponse)versionRequest.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) {
                throw new IOException("客户端资源暂时不可用。");
            }
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                // Only the substring "<root>" is checked. The XML is not parsed.
                if (!reader.ReadToEnd().Contains("<root>")) {
                    throw new IOException("服务器返回的资源配置不正确。");
                }
            }
        }

        using (TcpClient client = new TcpClient()) {
            // Waiting on the handle limits the connect to 7 seconds. EndConnect then rethrows any
            // connection error.
            IAsyncResult connecting = client.BeginConnect(config.gameHost, config.gamePort, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(7000)) {
                throw new IOException("无法连接游戏服，请稍后重试。");
            }
            client.EndConnect(connecting);
            client.ReceiveTimeout = 5000;
            client.SendTimeout = 5000;
            // The request ends with a NUL byte, and the reply is read up to its own NUL.
            byte[] request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
            NetworkStream stream = client.GetStream();
            stream.Write(request, 0, request.Length);
            MemoryStream answer = new MemoryStream();
            byte[] buffer = new byte[1024];
            // Reading stops at a NUL byte in a chunk, at end of stream, or once at least 4096
            // bytes are collected. A read that waits longer than 5 seconds throws.
            while (answer.Length < 4096) {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                answer.Write(buffer, 0, read);
                if (Array.IndexOf(buffer, (byte)0, 0, read) >= 0) break;
            }
            if (!Encoding.ASCII.GetString(answer.ToArray()).Contains("<cross-domain-policy>")) {
                throw new IOException("游戏服没有返回正确响应。");
            }
        }
    }

    async void OnEnter(object sender, EventArgs args) {
        string name = account.Text.Trim();
        if (!ValidAccount(name)) {
            status.Text = "账号请使用 1–24 位字母、数字或下划线。";
            account.Focus();
            return;
        }
        enter.Enabled = false;
        status.Text = "正在连接游戏服…";
        try {
            // CheckGame blocks on the network, so it runs off the UI thread. Its exceptions
            // resurface at the await and reach the catch below.
            await Task.Run(CheckGame);
            Func<string, string> escape = Uri.EscapeDataString;
            // Each string value is escaped. The integer port needs no escaping.
            string parameters = config.resourceBaseUrl + "GameLoader.swf?account=" + escape(name) +
                "&ip=" + escape(config.gameHost) + "&port=" + config.gamePort + "&url=" + escape(config.resourceBaseUrl) +
                "&language=zh_CN&platform=local&gameid=djws&server=1";
            // Quoting passes the whole URL as a single command-line argument.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(directory, "FlashPlayer.exe"), "\"" + parameters + "\"");
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            Process.Start(start);
            // If saving fails, the launch still goes ahead and the window still closes.
            try { File.WriteAllText(Path.Combine(directory, "last-account.txt"), name + Environment.NewLine, Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Close();
        } catch (Exception exception) {
            status.Text = "连接失败，请检查网络和服务器状态。";
            MessageBox.Show(this, exception.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            // On success Close disposes the form, so the button is re-enabled only when the form
            // is still open after a failure.
            if (!IsDisposed) enter.Enabled = true;
        }
    }
}
