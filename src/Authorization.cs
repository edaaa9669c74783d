/*
 * Holds the licence session: the machine code, activation and restore of a licence through the
 * licence server, the periodic challenge, the failure counters and action code that App's check
 * loop uses, and the local forced-offline record. The server is reached by HTTP POST with JSON
 * bodies at the address in the program's own App.config (LicenceServer); only its "ok" answer
 * makes a session authorized. The credential it returns and any forced-offline verdict are kept as
 * small files in the data folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal enum AuthorizationState
{
    Unchecked,
    Authorized,
    /// <summary>The server accepted the licence, but its expiry time has passed.</summary>
    Expired,
    Refused,
    /// <summary>Authorized, but too many consecutive checks could not reach the server.</summary>
    OfflineLocked
}

internal enum SettingsPermissionMode
{
    Full,
    EditorDetached
}

/// <summary>
/// The licence session App works with, and the permission mode it grants.
/// </summary>
internal sealed class AuthorizationMembers
{
    public AuthorizationSession Session;
    public SettingsPermissionMode PermissionMode;
}

/// <summary>
/// A refusal whose message ActivationWindow shows as it is.
/// </summary>
internal sealed class AuthFailure : Exception
{
    /// <summary>
    /// True when the licence itself was judged (refused, expired, locked), false for a network or
    /// storage problem.
    /// </summary>
    public bool LicenceVerdict { get; }

    public AuthFailure(string message, bool licenceVerdict) : base(message)
    {
        LicenceVerdict = licenceVerdict;
    }
}

/// <summary>
/// The server's answer to one challenge. Ok and ForcedOffline are never both true.
/// </summary>
internal sealed class AuthorizationChallengeResult
{
    public bool Ok { get; }
    /// <summary>The server's refresh period; meaningful only when Ok.</summary>
    public TimeSpan Refresh { get; }
    public bool ForcedOffline { get; }

    internal AuthorizationChallengeResult(bool ok, TimeSpan refresh, bool forcedOffline)
    {
        Ok = ok;
        Refresh = refresh;
        ForcedOffline = forcedOffline && !ok;
    }
}

internal sealed class AuthorizationSession
{
    /// <summary>Consecutive connectivity failures after which an authorized session is locked.</summary>
    private const int OfflineLimit = 3;
    private static readonly TimeSpan DefaultRefresh = TimeSpan.FromMinutes(10);
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 64 * 1024 };

    private readonly object gate = new object();
    private readonly string dataFolder;
    private readonly string tokenFile;
    private readonly string lockFile;
    private AuthorizationState state = AuthorizationState.Unchecked;
    /// <summary>Expiry in UTC from the server's last accepting answer; null for a permanent licence.</summary>
    private DateTime? expires;
    private string refusal = "";
    private int connectivityFailures;
    private int forcedNetworkFailures;

    /// <summary>This computer's machine code, the same for every user and every start.</summary>
    public string Machine { get; }

    /// <summary>
    /// Empty, or the reason the last successful Activate or Restore could not update the files in
    /// the data folder.
    /// </summary>
    public string PersistenceWarning { get; private set; } = "";

    public AuthorizationSession(string dataFolder)
    {
        this.dataFolder = dataFolder;
        tokenFile = Path.Combine(dataFolder, "licence.token");
        lockFile = Path.Combine(dataFolder, "licence.lock");
        Machine = ComputeMachineCode();
    }

    public AuthorizationState State
    {
        get
        {
            lock (gate)
            {
                if (state != AuthorizationState.Authorized) return state;
                if (expires.HasValue && DateTime.UtcNow >= expires.Value) return AuthorizationState.Expired;
                return connectivityFailures >= OfflineLimit ? AuthorizationState.OfflineLocked : state;
            }
        }
    }

    public bool Allowed
    {
        get { return State == AuthorizationState.Authorized; }
    }

    /// <summary>The status line's text for the current state.</summary>
    public string Description
    {
        get
        {
            AuthorizationState current = State;
            lock (gate)
            {
                string date = expires.HasValue ? expires.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                switch (current)
                {
                    case AuthorizationState.Authorized: return expires.HasValue ? "授权有效 · 到期 " + date : "授权有效 · 永久";
                    case AuthorizationState.Expired: return "授权已到期 · " + date;
                    case AuthorizationState.OfflineLocked: return "授权已失效 · 连续 " + connectivityFailures + " 次无法连接授权服务";
                    case AuthorizationState.Refused: return refusal == "" ? "未授权" : "授权已失效：" + refusal;
                    default: return "未授权 · 尚未校验";
                }
            }
        }
    }

    /// <summary>
    /// Sends the key with the machine code to /activate. On acceptance the returned credential is
    /// saved and any forced-offline record is cleared; a refusal throws AuthFailure with the
    /// server's message.
    /// </summary>
    public async Task Activate(string key)
    {
        var request = new Dictionary<string, object> { { "key", (key ?? "").Trim() }, { "machine", Machine } };
        IDictionary<string, object> answer = await Post("activate", request).ConfigureAwait(false);
        Accept(answer);
        string warning = SaveToken(answer);
        try
        {
            if (File.Exists(lockFile)) File.Delete(lockFile);
        }
        catch (Exception error)
        {
            warning += (warning == "" ? "" : "\n") + "无法清除本机的离线锁定记录，下次启动可能需要重新激活：" + error.Message;
        }
        PersistenceWarning = warning;
    }

    /// <summary>
    /// Re-checks the saved licence: a forced-offline record refuses at once without the server;
    /// otherwise the machine code and the saved credential, if any, go to /verify.
    /// </summary>
    public async Task Restore()
    {
        if (File.Exists(lockFile))
        {
            string message = File.ReadAllText(lockFile, Encoding.UTF8).Trim();
            if (message == "") message = "本机授权已被离线锁定，请重新激活。";
            SetRefused(message);
            throw new AuthFailure(message, true);
        }
        var request = new Dictionary<string, object> { { "machine", Machine }, { "token", ReadToken() } };
        IDictionary<string, object> answer = await Post("verify", request).ConfigureAwait(false);
        Accept(answer);
        PersistenceWarning = SaveToken(answer);
    }

    /// <summary>Marks the session refused, as after a failed activation.</summary>
    public void Reject()
    {
        SetRefused("");
    }

    /// <summary>
    /// Sends the machine code, the saved credential and a fresh nonce to /challenge and sets the
    /// state from the answer. A network failure or an unreadable answer faults the task.
    /// </summary>
    public async Task<AuthorizationChallengeResult> Challenge()
    {
        var request = new Dictionary<string, object> { { "machine", Machine }, { "token", ReadToken() }, { "nonce", Nonce() } };
        IDictionary<string, object> answer = await Post("challenge", request).ConfigureAwait(false);
        if (!(bool)answer["ok"])
        {
            SetRefused(Text(answer, "message"));
            return new AuthorizationChallengeResult(false, TimeSpan.Zero, Flag(answer, "forcedOffline"));
        }
        TimeSpan refresh = DefaultRefresh;
        object seconds;
        if (answer.TryGetValue("refresh", out seconds) && seconds != null)
        {
            if (!(seconds is int || seconds is long || seconds is decimal || seconds is double)) throw Malformed();
            double value = Convert.ToDouble(seconds, CultureInfo.InvariantCulture);
            if (value > 0 && value < int.MaxValue) refresh = TimeSpan.FromSeconds(value);
        }
        SetAuthorized(answer);
        // An acceptance whose expiry has already passed is not a success.
        return new AuthorizationChallengeResult(State != AuthorizationState.Expired, refresh, false);
    }

    /// <summary>Counts a check that failed to reach a verdict; consecutive ones lead to OfflineLocked.</summary>
    public void IncrementConnectivityFailureForForcedOffline()
    {
        lock (gate) connectivityFailures++;
    }

    /// <summary>Counts every failed check in this session; it only feeds the action code.</summary>
    public void IncrementForcedNetworkFailure()
    {
        lock (gate) forcedNetworkFailures++;
    }

    public void ResetConnectivityFailures()
    {
        lock (gate) connectivityFailures = 0;
    }

    /// <summary>
    /// Six hex characters over the machine code, state, failure counters and current UTC hour,
    /// for support staff to read back.
    /// </summary>
    public string PreviewActionCode()
    {
        string source;
        AuthorizationState current = State;
        lock (gate)
        {
            source = Machine + "|" + current + "|" + connectivityFailures + "|" + forcedNetworkFailures + "|"
                + DateTime.UtcNow.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
        }
        using (SHA256 sha = SHA256.Create())
        {
            return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Substring(0, 6);
        }
    }

    /// <summary>
    /// Refuses the session and records the message in the data folder, so the next Restore refuses
    /// with it until an activation succeeds. A write failure throws.
    /// </summary>
    public void MarkForcedOfflineLocally(string message)
    {
        SetRefused(message ?? "");
        WriteAtomically(lockFile, message ?? "");
    }

    /// <summary>A cryptographically random integer in [0, max).</summary>
    public static int SecureRandom(int max)
    {
        if (max <= 0) throw new ArgumentOutOfRangeException("max");
        // Values at or above limit are drawn again, so every result is equally likely.
        ulong limit = (1UL << 32) - (1UL << 32) % (ulong)max;
        byte[] buffer = new byte[4];
        using (var random = new RNGCryptoServiceProvider())
        {
            while (true)
            {
                random.GetBytes(buffer);
                uint value = BitConverter.ToUInt32(buffer, 0);
                if (value < limit) return (int)(value % (uint)max);
            }
        }
    }

    /// <summary>The 授权信息… dialog, which can also activate a new key.</summary>
    public Form CreateDialog()
    {
        return new ActivationWindow(this, dataFolder, false, Description);
    }

    /// <summary>Sets the state from an /activate or /verify answer, throwing AuthFailure on a refusal.</summary>
    private void Accept(IDictionary<string, object> answer)
    {
        if (!(bool)answer["ok"])
        {
            string message = Text(answer, "message");
            SetRefused(message);
            throw new AuthFailure(message == "" ? "授权服务拒绝了本次请求。" : message, true);
        }
        SetAuthorized(answer);
    }

    private void SetAuthorized(IDictionary<string, object> answer)
    {
        DateTime? until = null;
        object value;
        if (answer.TryGetValue("expires", out value) && value != null && !(value is string && (string)value == ""))
        {
            DateTime parsed;
            if (value is DateTime) until = ((DateTime)value).ToUniversalTime();
            else if (value is string && DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) until = parsed;
            else throw Malformed();
        }
        lock (gate)
        {
            state = AuthorizationState.Authorized;
            expires = until;
            refusal = "";
            connectivityFailures = 0;
        }
    }

    private void SetRefused(string message)
    {
        lock (gate)
        {
            state = AuthorizationState.Refused;
            refusal = message;
        }
    }

    /// <summary>Saves the credential in the answer, if it has one; returns "" or a warning.</summary>
    private string SaveToken(IDictionary<string, object> answer)
    {
        string token = Text(answer, "token");
        if (token == "") return "";
        try
        {
            WriteAtomically(tokenFile, token);
            return "";
        }
        catch (Exception error)
        {
            return "授权已生效，但无法在本机保存授权凭证，下次启动需要重新激活：" + error.Message;
        }
    }

    /// <summary>The saved credential, or "" when there is none or it cannot be read.</summary>
    private string ReadToken()
    {
        try
        {
            return File.Exists(tokenFile) ? File.ReadAllText(tokenFile, Encoding.UTF8).Trim() : "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    private static void WriteAtomically(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    /// <summary>
    /// Posts a JSON body and returns the answer object, which must carry a boolean "ok". An HTTP
    /// error, a time-out or an answer that is not such JSON throws.
    /// </summary>
    private static async Task<IDictionary<string, object>> Post(string path, Dictionary<string, object> body)
    {
        var json = new JavaScriptSerializer();
        string text;
        try
        {
            // Checks are minutes apart, so each request has its own connection; a pooled one that the
            // server has since closed would fail the check.
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Server(), path)))
            {
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                request.Headers.ConnectionClose = true;
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) throw new IOException("授权服务返回了错误（HTTP " + (int)response.StatusCode + "）。");
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
        catch (HttpRequestException error) { throw new IOException("无法连接授权服务。", error); }
        catch (TaskCanceledException error) { throw new IOException("连接授权服务超时。", error); }
        IDictionary<string, object> answer;
        try
        {
            answer = json.DeserializeObject(text) as IDictionary<string, object>;
        }
        catch (ArgumentException) { throw Malformed(); }
        object ok;
        if (answer == null || !answer.TryGetValue("ok", out ok) || !(ok is bool)) throw Malformed();
        return answer;
    }

    /// <summary>
    /// The LicenceServer setting from this program's own config file (App.exe.config beside the
    /// assembly), whatever process hosts it.
    /// </summary>
    private static Uri Server()
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(AuthorizationSession).Assembly.Location);
        KeyValueConfigurationElement setting = config.AppSettings.Settings["LicenceServer"];
        Uri server;
        string value = setting == null ? "" : setting.Value.Trim();
        if (!value.EndsWith("/")) value += "/";
        if (!Uri.TryCreate(value, UriKind.Absolute, out server) || (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps))
            throw new ConfigurationErrorsException("程序配置中缺少有效的授权服务地址（LicenceServer）。");
        return server;
    }

    private static Exception Malformed()
    {
        return new InvalidDataException("授权服务的应答无法识别。");
    }

    private static string Text(IDictionary<string, object> answer, string name)
    {
        object value;
        return answer.TryGetValue(name, out value) && value is string ? ((string)value).Trim() : "";
    }

    private static bool Flag(IDictionary<string, object> answer, string name)
    {
        object value;
        return answer.TryGetValue(name, out value) && value is bool && (bool)value;
    }

    private static string Nonce()
    {
        byte[] bytes = new byte[16];
        using (var random = new RNGCryptoServiceProvider()) random.GetBytes(bytes);
        return Hex(bytes);
    }

    private static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    /// <summary>
    /// An uppercase SHA-256 prefix over the machine name and the system's machine identifier
    /// (Windows MachineGuid, or /etc/machine-id), grouped as XXXX-XXXX-XXXX-XXXX.
    /// </summary>
    private static string ComputeMachineCode()
    {
        string identifier = "";
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    identifier = key == null ? "" : Convert.ToString(key.GetValue("MachineGuid"));
                }
            }
            else
            {
                foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(file)) { identifier = File.ReadAllText(file).Trim(); break; }
                }
            }
        }
        catch (Exception) { identifier = ""; }
        string source = "PhraseBao|" + Environment.MachineName.ToUpperInvariant() + "|" + identifier;
        using (SHA256 sha = SHA256.Create())
        {
            string hex = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(source)));
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }
    }
}
