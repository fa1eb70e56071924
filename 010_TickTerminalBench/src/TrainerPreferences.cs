/*
 * Keeps the trainer nickname and the trade settings as JSON files under the persistent data
 * folder, writing both through AtomicUserFile.
 */
using System;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public static class TrainerPreferences
    {
        /// <summary>
        /// Null until first read; after that it holds the cached value, which is empty when the
        /// profile is missing or unreadable.
        /// </summary>
        private static string nickname;
        /// <summary>
        /// The last trade settings string written by this process, used to skip identical writes.
        /// </summary>
        private static string lastSaved;

        private static string ProfilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "TickTerminalBench", "trainer_profile.json"); }
        }

        public static string Nickname
        {
            get
            {
                if (nickname != null)
                {
                    return nickname;
                }
                try
                {
                    nickname = File.Exists(ProfilePath)
                        ? JsonUtility.FromJson<Profile>(File.ReadAllText(ProfilePath))?.Nickname ?? ""
                        : "";
                }
                catch (Exception exception)
                {
                    // A read or parse error is logged and cached as empty, so the file is not read
                    // again until a nickname is saved.
                    Debug.LogWarning("Trainer profile: " + exception.Message);
                    nickname = "";
                }
                return nickname;
            }
        }

        public static void SaveNickname(string value)
        {
            value = (value ?? "").Trim();
            // Length is counted after trimming, in UTF-16 code units; a control character anywhere
            // rejects the value.
            if (value.Length == 0 || value.Length > 24 || Array.Exists(value.ToCharArray(), char.IsControl))
            {
                throw new ArgumentException("Enter a nickname of 1–24 characters.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            AtomicUserFile.Write(ProfilePath, JsonUtility.ToJson(new Profile { Nickname = value }));
            // The cache changes only after the write succeeds.
            nickname = value;
        }

        public static string TradePath
        {
            get { return Path.Combine(Application.persistentDataPath, "TickTerminalBench", "trainer_trade_settings.json"); }
        }

        public static string ReadTradeSettings()
        {
            if (!File.Exists(TradePath))
            {
                return "";
            }
            return File.ReadAllText(TradePath);
        }

        public static void SaveTradeSettings(string json)
        {
            // lastSaved is updated only after a successful write, so a failed save is attempted
            // again on the next call with the same text.
            if (lastSaved == json)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(TradePath));
            AtomicUserFile.Write(TradePath, json);
            lastSaved = json;
        }

        [Serializable]
        private sealed class Profile
        {
            public string Nickname;
        }
    }
}
