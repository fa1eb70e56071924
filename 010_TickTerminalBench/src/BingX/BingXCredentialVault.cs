/*
 * Stores one exchange API key, secret and test-environment flag in a file encrypted with Windows
 * DPAPI for the current user. Save serializes the profile to JSON, encrypts it, writes it as
 * Base64 through AtomicUserFile, then reads it back to verify it. TryLoad runs the same chain in
 * reverse. Plaintext byte buffers are zeroed after use, and Transform throws on any platform other
 * than Windows.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    [Serializable]
    public sealed class BingXCredentialProfile
    {
        public int Version = 1; public string ApiKey; public string ApiSecret; public bool Vst;
    }
    public sealed class BingXCredentialVault
    {
        private readonly string path;
        [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Length; public IntPtr Data; }
        /// <summary>
        /// Passed as the flags argument so DPAPI fails rather than show any prompt.
        /// </summary>
        private const int NoUi = 1;
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob input, out IntPtr description, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
        public BingXCredentialVault(string path = null)
        {
            // With no path given, the file lives under Unity's persistent data path.
            this.path = path ?? Path.Combine(Application.persistentDataPath, "TickTerminalBench", "bingx", "profile.v1");
        }
        public bool Exists { get { return File.Exists(path); } }
        public string StoragePath { get { return Path.GetFullPath(path); } }

        private static byte[] Transform(byte[] input, bool encrypt)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new PlatformNotSupportedException("Windows user protection is required.");
            // Input is copied into unmanaged memory because DPAPI takes a pointer and a length.
            Blob source = new Blob { Length = input.Length, Data = Marshal.AllocHGlobal(input.Length) };
            Blob result = new Blob();
            IntPtr description = IntPtr.Zero;
            try
            {
                Marshal.Copy(input, 0, source.Data, input.Length);
                // No extra entropy is supplied, so the data is bound only to the current Windows
                // user.
                bool ok = encrypt
                    ? CryptProtectData(ref source, "Lynx BingX profile", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NoUi, out result)
                    : CryptUnprotectData(ref source, out description, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, NoUi, out result);
                // A false return, a null or empty output, or one over 16384 bytes are all treated
                // as failure.
                if (!ok || result.Data == IntPtr.Zero || result.Length <= 0 || result.Length > 16384)
                    throw new CryptographicException("BingX profile cannot be protected or opened for this Windows user.");
                byte[] output = new byte[result.Length];
                Marshal.Copy(result.Data, output, 0, output.Length);
                return output;
            }
            finally
            {
                // The unmanaged input copy is zeroed before it is freed; DPAPI's output and
                // description buffers are released with LocalFree.
                for (int i = 0; i < input.Length; i++) Marshal.WriteByte(source.Data, i, 0);
                Marshal.FreeHGlobal(source.Data);
                if (result.Data != IntPtr.Zero) LocalFree(result.Data);
                if (description != IntPtr.Zero) LocalFree(description);
            }
        }
        public void Save(string apiKey, string apiSecret, bool vst)
        {
            // Blank or whitespace-only key or secret are refused; the stored values are trimmed.
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
                throw new ArgumentException("BingX API key and secret are required.");
            byte[] value = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new BingXCredentialProfile
            {
                ApiKey = apiKey.Trim(), ApiSecret = apiSecret.Trim(), Vst = vst
            }));
            try
            {
                AtomicUserFile.Write(path, Convert.ToBase64String(Transform(value, true)));
                BingXCredentialProfile saved;
                // Reads the file back and compares it with the trimmed inputs, so a write that
                // can't be decrypted or doesn't match throws.
                if (!TryLoad(out saved) || saved.ApiKey != apiKey.Trim() || saved.ApiSecret != apiSecret.Trim() || saved.Vst != vst)
                    throw new IOException("Saved BingX profile verification failed.");
            }
            finally { Array.Clear(value, 0, value.Length); }
        }
        public bool TryLoad(out BingXCredentialProfile profile)
        {
            profile = null;
            // Returns false only when the file is missing; a corrupt, foreign-user or invalid
            // profile throws instead.
            if (!File.Exists(path)) return false;
            byte[] protectedValue = Convert.FromBase64String(File.ReadAllText(path));
            byte[] value = Transform(protectedValue, false);
            try
            {
                BingXCredentialProfile parsed = JsonUtility.FromJson<BingXCredentialProfile>(Encoding.UTF8.GetString(value));
                if (parsed == null || parsed.Version != 1 || string.IsNullOrWhiteSpace(parsed.ApiKey) ||
                    string.IsNullOrWhiteSpace(parsed.ApiSecret)) throw new FormatException("Invalid BingX credential profile.");
                profile = parsed;
                return true;
            }
            finally { Array.Clear(value, 0, value.Length); }
        }
        public void Delete()
        {
            // Deletes the profile and any file beside it with the same name plus .bak, each only
            // if it exists.
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
        }
    }
}
