/*
 * Keeps per-account welcome and onboarding progress as JSON in the user settings store under a
 * hashed key. It also resolves the interface language once per process, from a saved choice, the
 * installer's registry value or the UI culture. Load and Save round-trip a state object,
 * MigrateExisting marks accounts that already have a session as welcomed, and ProgramState maps
 * outside status strings to local program states.
 */
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Serialized with JsonUtility, so only these public fields are saved and restored.
    /// </summary>
    [System.Serializable]
    public sealed class LynxWelcomeState
    {
        public int schema = 1;
        public string userMode = "EXPLORE";
        public string onboardingStatus = "NOT_STARTED";
        /// <summary>
        /// Ranges from 0 to 4; Load clamps stored values into this range.
        /// </summary>
        public int onboardingStep;
        public string testingProgramStatus = "NOT_JOINED";
        public bool welcomeCompleted;
        public void Choose(string mode) { welcomeCompleted = true; userMode = mode; }
        /// <summary>
        /// Example: four calls from step 0 reach step 4 with the status IN_PROGRESS, and the fifth
        /// call sets COMPLETED without moving the step.
        /// </summary>
        public void Advance()
        {
            if (onboardingStep < 4) { ++onboardingStep; onboardingStatus = "IN_PROGRESS"; }
            else onboardingStatus = "COMPLETED";
        }
        /// <summary>
        /// The origin is trimmed, stripped of trailing slashes and lowercased, and the email is
        /// trimmed and lowercased, so case and slash differences map to the same key. Null is
        /// treated as empty. The pair is joined with a bar before SHA-256 and stored as lowercase
        /// hex.
        /// </summary>
        public static string AccountKey(string origin, string email)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return "welcome_v1_" + System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    (origin ?? "").Trim().TrimEnd('/').ToLowerInvariant() + "|" + (email ?? "").Trim().ToLowerInvariant())))
                    .Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// A missing setting, unparsable JSON or any exception gives a fresh default state, so
        /// callers always get an object.
        /// </summary>
        public static LynxWelcomeState Load(string key)
        {
            try
            {
                var json = UserDataStore.Instance.GetSetting(key, "");
                var value = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<LynxWelcomeState>(json);
                if (value != null) { value.onboardingStep = Mathf.Clamp(value.onboardingStep, 0, 4); return value; }
            }
            catch (System.Exception) { }
            return new LynxWelcomeState();
        }
        public void Save(string key) { UserDataStore.Instance.SetSetting(key, JsonUtility.ToJson(this)); }
        // Accounts with a saved session are marked as already welcomed; only an account
        // without any saved welcome state receives a first screen.
        public static void MigrateExisting(string origin, string email, bool hasSavedSession)
        {
            // Accounts without a session or without an email are left untouched, and an existing
            // saved state is never overwritten.
            if (!hasSavedSession || string.IsNullOrWhiteSpace(email)) return;
            var key = AccountKey(origin, email);
            if (string.IsNullOrEmpty(UserDataStore.Instance.GetSetting(key, "")))
                new LynxWelcomeState { welcomeCompleted = true, userMode = "STANDARD" }.Save(key);
        }
        // Unknown statuses produce NOT_JOINED.
        public static string ProgramState(string status)
        {
            switch (status)
            {
                case "APPROVED": return "JOINED";
                case "ACTIVE": return "ACTIVE";
                case "COMPLETED": case "QUALIFIED": case "COMMUNITY_OFFERED": case "COMMUNITY_ACCEPTED":
                case "CASHOUT_REQUESTED": case "CASHED_OUT": case "CONVERTED": return "COMPLETED";
                default: return "NOT_JOINED";
            }
        }
    }

    // The installer writes its language to this key. An explicitly saved language overrides it;
    // unknown values fall back to the UI culture and then English.
    public static class LynxWelcomeLanguage
    {
        /// <summary>
        /// Caches the resolved language for the rest of the process; Set also updates it.
        /// </summary>
        static string language;
        [DllImport("advapi32.dll", EntryPoint = "RegGetValueW", CharSet = CharSet.Unicode)]
        static extern int RegGetValue(System.IntPtr key, string subKey, string value, uint flags, out uint type,
            StringBuilder data, ref uint size);
        /// <summary>
        /// The buffer holds 64 UTF-16 characters, which is 128 bytes; any non-zero status yields an
        /// empty string.
        /// </summary>
        static string InstallerLanguage()
        {
            var value = new StringBuilder(64); uint size = 128, type;
            // HKEY_CURRENT_USER, string values only.
            return RegGetValue(new System.IntPtr(-2147483647), "Software\\Lynx", "InstallerLanguage", 2, out type, value,
                ref size) == 0 ? value.ToString() : "";
        }
        public static string Current
        {
            get
            {
                // Once resolved, the saved setting and the registry are not read again.
                if (language != null) return language;
                var registry = UserDataStore.Instance.GetSetting("welcome_language", "");
                // A saved value is used only if it is exactly ru or en. Otherwise the installer
                // value is read, and a failed registry call leaves the value empty.
                try { if (registry != "ru" && registry != "en") registry = InstallerLanguage(); } catch (System.Exception) { registry = ""; }
                // Both the installer's spelled-out names and the short codes are accepted;
                // anything else falls back to the UI culture.
                language = registry == "russian" || registry == "ru" ? "ru" :
                    registry == "english" || registry == "en" ? "en" :
                    (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en");
                return language;
            }
        }
        /// <summary>
        /// Any value other than ru is stored as en.
        /// </summary>
        public static void Set(string value) { language = value == "ru" ? "ru" : "en"; UserDataStore.Instance.SetSetting("welcome_language", language); }
        public static string Text(string en, string ru) { return Current == "ru" ? ru : en; }
    }
}
