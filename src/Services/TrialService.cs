/*
 * Decides whether the add-in may run, returning null to allow or a message to block. If a
 * configured key has the expected prefix, CheckTrial asks the license server first and only falls
 * back to a local trial record when the status is unrecognized or offline. The local record is
 * written identically to three stores, and reads use the earliest valid record. A record is five
 * pipe-separated fields, the last being a truncated SHA-256 over the first four, and records that
 * fail to parse or hash are ignored. Online results sit in two static fields that IsTrialMode and
 * StatusText check first, so they only show a subscription after CheckTrial or Activate succeeds.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SELTERO.Addin.Services;

/// <summary>
/// 15-day trial. Triple-layer storage + hash check on each record.
/// Resetting the trial requires wiping ALL THREE storage locations;
/// editing one location alone gets caught.
///
/// Storage locations (in priority order, all checked):
///   1. %APPDATA%\SELTERO\.license  (per-user)
///   2. HKCU\Software\SELTERO       (registry, per-user)
///   3. %ProgramData%\SELTERO\.machine   (per-machine, survives user profile swap)
/// </summary>
public static class TrialService
{
    /// <summary>
    /// Shared by CheckTrial, RemainingDays and StatusText, so changing it shifts all three
    /// together.
    /// </summary>
    private const int TrialDays = 15;

    /// <summary>Contact email for existing users who need technical help.</summary>
    public const string ContactEmail = "developer@vendor.example";

    /// <summary>
    /// Key under HKEY_CURRENT_USER and value name for the second storage layer.
    /// </summary>
    private const string RegKeyPath = @"Software\SELTERO";
    private const string RegValueName = "FirstRun";

    /// <summary>
    /// Roaming per-user application data, so it follows the user profile.
    /// </summary>
    private static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTERO", ".license");

    /// <summary>
    /// CommonApplicationData is shared by every user on the machine.
    /// </summary>
    private static string MachinePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELTERO", ".machine");

    /// <summary>Returns null when OK, or an error message when trial expired.</summary>
    public static string? CheckTrial()
    {
        // Loaded fresh on every call, so a key saved by Activate is picked up on the next check.
        Config cfg = Config.Load();

        // ---- Try online license check first (if a license key is configured) ----
        string? licenseKey = cfg.LicenseKey;
        // The prefix test is case-sensitive. Activate upper-cases a key before persisting it, so
        // keys stored through Activate pass. A key without the prefix skips the server and goes
        // straight to the local trial.
        if (!string.IsNullOrEmpty(licenseKey) && licenseKey.StartsWith("SELTERO-"))
        {
            string machineId = GetMachineId();
            // Only the status drives the switch below. The server's message is discarded here.
            var (status, _, apiKey, paidUntil) = LicenseClient.Check(licenseKey, machineId);

            switch (status)
            {
                case "ok":
                    _onlineApiKey = apiKey;
                    _onlinePaidUntil = paidUntil;
                    // Persist API key for offline fallback
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        // The received key overwrites the config only when the current one came
                        // from the embedded default or is empty, so a key the user entered is
                        // kept.
                        if (cfg.ApiKeyFromEmbedded || string.IsNullOrEmpty(cfg.ApiKey))
                            Config.PersistApiKeyEncrypted(apiKey);
                    }
                    return null; // Licensed — no trial limit
                case "expired":
                {
                    // A null paidUntil is shown as "unknown".
                    string msg = $"SELTERO subscription has expired.\n\n" +
                                 $"Your subscription was valid until {paidUntil ?? "unknown"}.\n" +
                                 $"Please renew to continue using SELTERO.\n\n" +
                                 $"Subscribe at <a href=\"https://vendor.example\">vendor.example</a>";
                    return msg;
                }
                case "revoked":
                    return "This license has been revoked.\n\n" +
                           "Subscribe at <a href=\"https://vendor.example\">vendor.example</a>";
                case "machine":
                    return "This license is bound to another machine.\n\n" +
                           "Subscribe at <a href=\"https://vendor.example\">vendor.example</a>";
                case "invalid":
                    return "Invalid license key.\n\n" +
                           "Subscribe at <a href=\"https://vendor.example\">vendor.example</a>";
                // Any status not listed above lands here, not only "offline".
                default:
                    // "offline" — fall through to local trial check
                    break;
            }
        }

        // ---- Local trial check (no key or server unreachable) ----
        try
        {
            LicenseInfo? info = ReadLicense();

            // Fresh install (no data anywhere)
            if (info == null)
            {
                // No valid record in any layer counts as a first run. A TRIAL record dated now is
                // written to all three layers, and the run is allowed.
                var now = DateTime.Now;
                WriteLicense("TRIAL", now, 0);
                return null;
            }

            // TimeSpan.Days truncates. A record 14 days 23 hours old gives 14 days used, so 1 day
            // is left and the run is allowed. At exactly 15 days it gives 0 left, and the trial is
            // expired.
            int daysUsed = (DateTime.Now - info.FirstRun).Days;
            if (TrialDays - daysUsed <= 0)
            {
                return $"SELTERO 15-day trial has expired.\n\n" +
                       $"Your trial started on {info.FirstRun:yyyy-MM-dd}.\n\n" +
                       $"To continue using BIM-AI, subscribe at <a href=\"https://vendor.example\">vendor.example</a>";
            }

            return null;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch
        {
            // Reached for other read failures, such as an unreadable file in layer 1 or 3. Missing
            // files and folders are caught above and allow the run.
            return "License verification failed. Contact developer@vendor.example.";
        }
    }

    /// <summary>Cached after successful online validation — kept in memory for the session.</summary>
    public static string? OnlineApiKey => _onlineApiKey;
    /// <summary>
    /// Assigned only by a successful CheckTrial or Activate, and held only in memory for the
    /// lifetime of the process.
    /// </summary>
    private static string? _onlineApiKey;
    /// <summary>
    /// IsTrialMode and StatusText both treat a non-empty value as proof of a subscription, ahead of
    /// any local record.
    /// </summary>
    private static string? _onlinePaidUntil;

    /// <summary>
    /// True when the current session is a local trial (no subscription).
    /// </summary>
    public static bool IsTrialMode()
    {
        // Own subscription — _onlinePaidUntil is set as soon as license key activates.
        if (!string.IsNullOrEmpty(_onlinePaidUntil)) return false;
        // A FULL license record also counts as licensed.
        try { if (ReadLicense()?.Mode == "FULL") return false; } catch { /* ignore */ }
        // No subscription anywhere → still trialing.
        return true;
    }

    /// <summary>
    /// Activate with a license key — sends request to server, stores response.
    /// Returns null on success, error message on failure.
    /// </summary>
    public static string? Activate(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "Enter an activation key.";

        // Normalized before the prefix test, so lower-case or padded input is accepted and stored
        // upper-cased.
        key = key.Trim().ToUpperInvariant();
        if (!key.StartsWith("SELTERO-"))
            return "Invalid key format. Enter a valid SELTERO license key (e.g. SELTERO-XXXXXXXX).";

        string machineId = GetMachineId();
        var (status, message, apiKey, paidUntil) = LicenseClient.Activate(key, machineId);

        if (status == "ok")
        {
            // Storing the key in config makes later CheckTrial calls take the online path.
            PersistConfig("license_key", key);
            // Unlike the "ok" branch in CheckTrial, this always persists the returned API key,
            // replacing any existing one.
            Config.PersistApiKeyEncrypted(apiKey);
            _onlineApiKey = apiKey;
            _onlinePaidUntil = paidUntil;
            return null;
        }

        return message;
    }

    /// <summary>Returns remaining days if in trial, 9999 if FULL, -1 on error, 0 if expired.</summary>
    public static int RemainingDays()
    {
        try
        {
            LicenseInfo? info = ReadLicense();
            // With no record, this reports the full trial length but does not create a record.
            // Only CheckTrial writes one.
            if (info == null)
                return TrialDays;

            // 9999 is a sentinel for a full license, not a day count.
            if (info.Mode == "FULL")
                return 9999;

            int daysUsed = (DateTime.Now - info.FirstRun).Days;
            // Clamped so that an old record gives 0, never a negative number.
            return Math.Max(0, TrialDays - daysUsed);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>Returns "TRIAL" or "FULL" for UI status display.</summary>
    public static string? LicenseMode()
    {
        // Null both when no valid record exists and when reading throws.
        try { return ReadLicense()?.Mode; }
        catch { return null; }
    }

    /// <summary>Convenience method for About / status UI.</summary>
    public static string StatusText()
    {
        try
        {
            // Own subscription is the highest priority — show paid status, not trial remnants.
            if (!string.IsNullOrEmpty(_onlinePaidUntil))
                return $"Subscription: valid until {_onlinePaidUntil}";

            LicenseInfo? info = ReadLicense();
            if (info == null) return $"Trial: {TrialDays} days remaining";

            // Same truncating arithmetic as CheckTrial. A record 3.5 days old shows 12 days
            // remaining.
            int days = Math.Max(0, TrialDays - (DateTime.Now - info.FirstRun).Days);
            if (days <= 0) return "Trial expired — activate to continue";
            // Singular only for exactly one day: "1 day", "2 days".
            return $"Trial: {days} day{(days == 1 ? "" : "s")} remaining";
        }
        catch { return "License status unavailable"; }
    }

    private static void PersistConfig(string key, string value)
    {
        try
        {
            string path = Config.ConfigPath;
            JsonObject obj;
            if (File.Exists(path))
            {
                // Other keys in an existing config are kept. A JSON value that is not an object is
                // replaced with an empty object. Malformed JSON throws and is swallowed, so
                // nothing is written.
                obj = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
            else
            {
                obj = new JsonObject();
            }
            obj[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes compact JSON and replaces the whole file.
            File.WriteAllText(path, obj.ToJsonString());
        }
        catch { } // non-fatal
    }

    // =========================================================================
    // Storage layer
    // =========================================================================

    private static LicenseInfo? ReadLicense()
    {
        // Collects every layer that holds a valid record, keeping the raw text so the chosen one
        // can be parsed again.
        var records = new List<(DateTime firstRun, string raw)>();

        // Layer 1: per-user file
        if (File.Exists(LicensePath))
        {
            // Unlike the registry layer, the file reads are not wrapped, so I/O errors propagate
            // to the caller's catch.
            string raw = File.ReadAllText(LicensePath);
            var info = ParseRecord(raw);
            if (info != null) records.Add((info.FirstRun, raw));
        }

        // Layer 2: per-user registry
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegKeyPath);
            // A missing value, or one that is not a string, becomes null and the layer is skipped.
            string? raw = key?.GetValue(RegValueName) as string;
            if (!string.IsNullOrEmpty(raw))
            {
                var info = ParseRecord(raw);
                if (info != null) records.Add((info.FirstRun, raw));
            }
        }
        catch { /* non-critical */ }

        // Layer 3: per-machine file
        if (File.Exists(MachinePath))
        {
            string raw = File.ReadAllText(MachinePath);
            var info = ParseRecord(raw);
            if (info != null) records.Add((info.FirstRun, raw));
        }

        if (records.Count == 0)
            return null;

        // Use the OLDEST record — resetting requires wiping ALL three layers.
        // Anyone who only targets one layer fails to beat the trial.
        var oldest = records.OrderBy(r => r.firstRun).First();
        // OrderBy is stable, so on equal dates the earlier layer in read order wins. A record 10
        // days old beats one 2 days old, whichever layer holds it.
        return ParseRecord(oldest.raw);
    }

    /// <summary>Format: MODE|BASE64_DATE|RESETCOUNT|MACHINEID|HASH</summary>
    private static LicenseInfo? ParseRecord(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;

        try
        {
            var parts = raw.Split('|');
            // At least four fields are required. A record with exactly four has an empty hash,
            // which never equals a 16-character hash, so it is rejected below.
            if (parts.Length < 4) return null;

            string mode = parts[0];
            string encodedDate = parts[1];
            string resetCountStr = parts[2];
            string machineId = parts[3];
            string hash = parts.Length >= 5 ? parts[4] : "";

            // Verify hash (fifth field).
            string expectedHash = ComputeHash($"{mode}|{encodedDate}|{resetCountStr}|{machineId}");
            // The hash covers all four leading fields, so changing any one of them without
            // recomputing the hash drops the record.
            if (hash != expectedHash) return null;

            // Decode date
            string base64 = Encoding.UTF8.GetString(Convert.FromBase64String(encodedDate));
            // DateTime.TryParse uses the current culture. The round-trip "O" format written by
            // WriteLicense parses under it.
            if (!DateTime.TryParse(base64, out var dt)) return null;

            if (!int.TryParse(resetCountStr, out var resetCount)) return null;

            // Sanity: FirstRun can't be in the future (with 2-day tolerance for clock skew)
            if (dt > DateTime.Now.AddDays(2)) return null;

            return new LicenseInfo
            {
                Mode = mode,
                FirstRun = dt,
                ResetCount = resetCount,
                MachineId = machineId,
                Hash = hash
            };
        }
        catch { return null; }
    }

    private static void WriteLicense(string mode, DateTime date, int resetCount)
    {
        // The round-trip "O" format keeps the full precision and the DateTime kind, so the parsed
        // FirstRun matches the written value.
        string encodedDate = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(date.ToString("O")));
        string machineId = GetMachineId();
        // Fields must stay in the same order that ParseRecord rebuilds for its hash check, or
        // every record will fail verification.
        string payload = $"{mode}|{encodedDate}|{resetCount}|{machineId}";
        string hash = ComputeHash(payload);
        string record = $"{payload}|{hash}";

        // Layer 1: per-user file
        try
        {
            // Each layer has its own try, so a failure in one layer does not stop the others from
            // being written.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
            File.WriteAllText(LicensePath, record);
        }
        catch { /* non-fatal — we have other layers */ }

        // Layer 2: per-user registry
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKeyPath)!;
            key.SetValue(RegValueName, record);
        }
        catch { /* non-fatal */ }

        // Layer 3: per-machine file
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MachinePath)!);
            File.WriteAllText(MachinePath, record);
        }
        catch { /* non-fatal */ }
    }

    // =========================================================================
    // Subscription cancellation
    // =========================================================================

    public static string GetMachineIdPublic() => GetMachineId();

    /// <summary>Cancel subscription with the server. Returns (success, message) tuple.</summary>
    public static (bool success, string message) CancelSubscription(string licenseKey, string machineId)
    {
        try
        {
            // Network and other exceptions are turned into a failed tuple instead of reaching the
            // caller.
            return LicenseClient.Cancel(licenseKey, machineId);
        }
        catch (Exception ex)
        {
            return (false, $"Network error: {ex.Message}");
        }
    }
    // =========================================================================
    // Machine identity + helpers
    // =========================================================================

    private static string GetMachineId()
    {
        try
        {
            // A missing Cryptography key or MachineGuid value leaves an empty string, which is
            // still hashed together with the names below.
            string guid = "";
            using (RegistryKey? key = Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                guid = key?.GetValue("MachineGuid") as string ?? "";

            // Combine MachineGuid with env details so moving to a new PC changes the
            // fingerprint but the same PC gets a stable ID.
            var sb = new System.Text.StringBuilder();
            sb.Append(guid);
            sb.Append(Environment.MachineName);
            // Including the user name gives two accounts on the same computer different
            // identifiers.
            sb.Append(Environment.UserName);

            using (SHA256 sha = SHA256.Create())
            {
                // A 32-byte digest is 44 base64 characters. '=' padding only appears at the end,
                // so among the first 16 only '+' and '/' are ever replaced.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // 16-char base64 is compact and URL-safe enough.
                return Convert.ToBase64String(hash)
                    .Substring(0, 16)
                    .Replace("+", "X").Replace("/", "Y").Replace("=", "Z");
            }
        }
        catch
        {
            // Fallback used when the registry or hashing throws. It yields a 12-character
            // identifier in a different form from the hashed one.
            string fallback = $"{Environment.MachineName}|{Environment.UserName}";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(fallback))
                .Substring(0, 12);
        }
    }

    /// <summary>
    /// Verify the license record's MachineId matches current machine.
    /// Returns false if no record exists or the record's machineId doesn't match.
    /// If the record has no machineId, returns true.
    /// </summary>
    private static bool VerifyMachineBinding()
    {
        var info = ReadLicense();
        if (info == null) return false;
        if (string.IsNullOrEmpty(info.MachineId)) return true;
        // Exact, case-sensitive comparison against a freshly computed identifier.
        return info.MachineId == GetMachineId();
    }

    private static string ComputeHash(string input)
    {
        using SHA256 sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
        // Keeps the first 16 base64 characters, which is 12 bytes, or 96 bits, of the digest.
        return Convert.ToBase64String(hash)[..16];
    }

    /// <summary>
    /// In-memory form of one parsed record. Hash holds the stored hash text, already checked by
    /// ParseRecord.
    /// </summary>
    private class LicenseInfo
    {
        public string Mode { get; set; } = "";
        public DateTime FirstRun { get; set; }
        public int ResetCount { get; set; }
        public string MachineId { get; set; } = "";
        public string Hash { get; set; } = "";
    }
}
