using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelreTro;

public static class AppSettings
{
    // Settings live under %LOCALAPPDATA%\PririnoQbConnector.
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririnoQbConnector");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    /// <summary>
    /// Loaded once on first use of the class. Every setter rewrites the whole file from this
    /// in-memory copy.
    /// </summary>
    private static SettingsData _data = Load();

    /// <summary>
    /// The account's `.QBW` on this machine. Remembered per entered USERNAME and
    /// restored automatically when that username is entered again.
    /// </summary>
    public static string CompanyFilePath
    {
        get => _data.CompanyFilePath;
        // Null is stored as "". Remember runs before Save so the current username's profile and
        // the top-level fields stay identical on disk.
        set { _data.CompanyFilePath = value ?? ""; Remember(); Save(); }
    }

    /// <summary>True once we know which local .QBW file to open.</summary>
    public static bool HasCompanyFilePath => !string.IsNullOrWhiteSpace(CompanyFilePath);

    /// <summary>
    /// Encrypted with DPAPI for the current Windows user (see Protect/Unprotect) - the
    /// session token is never readable at rest; settings.json holds ciphertext only.
    /// </summary>
    public static string AuthToken
    {
        get => Unprotect(_data.AuthTokenProtected);
        set { _data.AuthTokenProtected = Protect(value ?? ""); Remember(); Save(); }
    }

    /// <summary>The last entered username - pre-filled on the sign-in page.</summary>
    public static string Username
    {
        get => _data.Username;
        set
        {
            string u = value ?? "";
            // Switching to a different username loads THAT account's saved company file
            // and token, so signing in as a different account cannot inherit the previous
            // account's session. Re-typing the same user (retyping the password on a
            // failed sign-in) keeps the live values.
            if (string.Equals(u, _data.Username, StringComparison.OrdinalIgnoreCase))
            {
                _data.Username = u;
                Save();
                return;
            }

            // Snapshots the outgoing user under their own key before the fields are overwritten;
            // otherwise their latest token and path would be lost.
            Remember();
            _data.Username = u;
            if (_data.Profiles.TryGetValue(Key(u), out var profile))
            {
                // The company file path is restored from the profile but, unlike the other fields,
                // is not cleared for an unknown user.
                _data.CompanyFilePath = profile.CompanyFilePath;
                _data.AuthTokenProtected = profile.AuthTokenProtected;
                _data.AgentId = profile.AgentId;
                _data.PasswordProtected = profile.PasswordProtected;
            }
            else
            {
                // An unknown username starts with no token, agent ID or password, so IsLoggedIn is
                // false for it.
                _data.AuthTokenProtected = "";
                _data.AgentId = "";
                _data.PasswordProtected = "";
            }
            Save();
        }
    }

    /// <summary>The last agent ID used for this agent install.</summary>
    public static string AgentId
    {
        get => _data.AgentId;
        set { _data.AgentId = value ?? ""; Remember(); Save(); }
    }

    /// <summary>
    /// The remembered sign-in password, DPAPI-protected like <see cref="AuthToken"/> and
    /// kept per username.
    /// </summary>
    public static string Password
    {
        get => Unprotect(_data.PasswordProtected);
        set { _data.PasswordProtected = Protect(value ?? ""); Remember(); Save(); }
    }

    /// <summary>True when this user has a remembered session to resume at launch.</summary>
    public static bool IsLoggedIn => !string.IsNullOrWhiteSpace(AuthToken);

    /// <summary>
    /// This install's stable machine ID - generated once and reused forever, so a
    /// restart/reinstall re-registers as the SAME computer instead of creating duplicates.
    /// Lives in the same %LOCALAPPDATA% settings file, so it survives restarts and reinstalls.
    /// </summary>
    public static string InstallId
    {
        get
        {
            // Generated lazily on first read and saved at once, so later reads return the same
            // 32-hex-char value. It is kept outside Profiles, so it is shared across usernames.
            if (string.IsNullOrWhiteSpace(_data.InstallId))
            {
                _data.InstallId = Guid.NewGuid().ToString("N");
                Save();
            }
            return _data.InstallId;
        }
    }

    private static string Key(string username) => (username ?? "").Trim().ToLowerInvariant();

    /// <summary>Remembers the current settings under the current username.</summary>
    private static void Remember()
    {
        string key = Key(_data.Username);
        // With no username there is nothing to key on, so no profile is written.
        if (key.Length == 0) return;
        _data.Profiles[key] = new Profile
        {
            CompanyFilePath = _data.CompanyFilePath,
            AuthTokenProtected = _data.AuthTokenProtected,
            AgentId = _data.AgentId,
            PasswordProtected = _data.PasswordProtected,
        };
    }

    /// <summary>Reads settings.json; a missing or unreadable file gives empty settings.</summary>
    private static SettingsData Load()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // A missing file or bad JSON (including a literal null) yields default settings
            // instead of failing class initialisation.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData();
        }
        catch { /* fall back to defaults */ }
        return new SettingsData();
    }

    /// <summary>Writes settings.json; failures are ignored so the app keeps running.</summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
        }
        catch { /* best-effort */ }
    }

    private static string Protect(string s)
    {
        // Empty input stays "" so "not set" round-trips without a DPAPI call.
        if (string.IsNullOrEmpty(s)) return "";
        // CurrentUser scope means only the same Windows account can decrypt; another user, or a
        // profile copied elsewhere, reads back "".
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    private static string Unprotect(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Bad Base64 or data from another user reads as "", which callers treat as not set
            // (e.g. IsLoggedIn becomes false).
            return "";
        }
    }

    /// <summary>One username's remembered connection.</summary>
    private sealed class Profile
    {
        public string CompanyFilePath { get; set; } = "";
        public string AuthTokenProtected { get; set; } = "";
        public string AgentId { get; set; } = "";
        public string PasswordProtected { get; set; } = "";
    }

    private sealed class SettingsData
    {
        public string CompanyFilePath { get; set; } = "";
        // Protected form of the session token (DPAPI).
        public string AuthTokenProtected { get; set; } = "";
        public string Username { get; set; } = "";
        public string AgentId { get; set; } = "";
        // Generated once (Guid, 32 hex chars) and reused forever - the server's stable
        // per-machine ID.
        public string InstallId { get; set; } = "";
        // Protected form of the remembered password (DPAPI).
        public string PasswordProtected { get; set; } = "";
        // Profiles remembering each username's company file and token, so signing in
        // as a different account can never inherit the previous account's session.
        public Dictionary<string, Profile> Profiles { get; set; } = new();
    }
}
