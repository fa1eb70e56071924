/*
 * Keeps launcher state as files in one folder: preferences and the session as JSON through Read
 * and Write, and events as appended JSON lines. The constructor loads and normalises preferences.
 * When it uses the default folder and no session loads, it also imports a device id from an older
 * location. The session is encrypted for the current Windows user and is returned only while its
 * saved API URL matches the current preference, so changing ApiUrl drops the login.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lynx.Shared;
public sealed class LocalStore
{
    public string Root { get; }
    public Preferences Preferences { get; }
    public LocalStore(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lynx", "Launcher");
        Directory.CreateDirectory(Root);
        Preferences = Read<Preferences>("preferences.json") ?? new();
        // Keeps the welcome step within 1..5 whatever the file holds. For example, a stored 9
        // becomes 5 and a stored 0 becomes 1.
        Preferences.Welcome.CurrentStep = Math.Clamp(Preferences.Welcome.CurrentStep, 1, 5);
        if (root is null && LoadSession() is null)
        {
            // Takes the parent of the local application data folder so the legacy path lands in
            // its LocalLow sibling. IO or access failures while reading it are ignored.
            var root_data = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))!.FullName;
            var legacy_device = Path.Combine(root_data, "LocalLow", "Lynx", "Lynx", "TickTerminalBench", "user_data", "settings", "device_id.txt");
            try
            {
                if (File.Exists(legacy_device))
                {
                    var restored = File.ReadAllText(legacy_device).Trim();
                    // Only a trimmed value of 1 to 256 characters is adopted, and it is saved at
                    // once.
                    if (restored.Length is > 0 and <= 256) { Preferences.DeviceId = restored; Save(); }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
    public T? Read<T>(string name)
    { try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Root, name))); } catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return default; } }
    public void Write<T>(string name, T value)
    {
        var target = Path.Combine(Root, name);
        // Writes to a uniquely named temp file and then moves it over the target, so this method
        // never leaves the target half written.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, target, true);
    }
    public void Save() => Write("preferences.json", Preferences);
    public void SaveSession(string token, string email)
    { var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new SavedSession(token, email, Preferences.ApiUrl))); Write("session.json", Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser))); }
    public SavedSession? LoadSession()
    {
        try
        {
            var value = Read<string>("session.json");
            if (value is null) return null;
            // Data protected for another user, bad base64 or bad JSON all end in null rather than
            // an exception.
            var result = JsonSerializer.Deserialize<SavedSession>(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            return result?.ApiUrl == Preferences.ApiUrl ? result : null;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException) { return null; }
    }
    public void ForgetSession() { var p = Path.Combine(Root, "session.json"); if (File.Exists(p)) File.Delete(p); }
}
public sealed record SavedSession(string Token, string Email, string ApiUrl);
public sealed class EventLog(LocalStore store) : IAnalytics
{
    private LocalStore store = store;
    private readonly object gate = new();
    public void Track(string eventName, string? detail = null)
    {
        // The lock serialises appends from this instance only. An event is dropped when the append
        // fails with an IO error.
        try { lock (gate) File.AppendAllText(Path.Combine(store.Root, "events.jsonl"), JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, eventName, detail }) + Environment.NewLine); }
        catch (IOException) { }
    }
}
