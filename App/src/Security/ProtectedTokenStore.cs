using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Localization;
using Roip.Dispatch;

namespace App.Security {
    /// <summary>
    /// Stores the per-install Dispatch Map key protected for the current Windows user. DPAPI defends against offline file
    /// theft without pretending to defend against malware already running as the same user.
    /// </summary>
    internal sealed class ProtectedTokenStore {
        private string directory;
        private readonly string tokenPath;

        /// <summary>
        /// Creates a key store in the given directory.
        /// </summary>
        public ProtectedTokenStore(string directory) {
            this.directory = directory;
            tokenPath = Path.Combine(this.directory, StringTable.LoadString130());
        }

        /// <summary>
        /// Loads or creates the authenticated installation key. Corrupt active-key material is rotated rather than kept.
        /// </summary>
        public string GetOrCreateToken() {
            string existing;
            try {
                existing = this.ReadToken();
            }
            catch (Exception exception) when (exception is CryptographicException || exception is InvalidDataException) {
                existing = null;
            }

            if (existing != null) {
                return existing;
            }

            // Only missing, undecryptable or invalid keys reach here; IO errors other than a
            // missing file or folder propagate instead of rotating.
            string value = DispatchMapClient.CreateToken();
            this.WriteToken(value);
            return value;
        }

        /// <summary>
        /// Returns the unwrapped key if present; malformed DPAPI data is an integrity failure rather than a missing key.
        /// </summary>
        public string ReadToken() {
            byte[] protectedValue;
            try {
                protectedValue = File.ReadAllBytes(tokenPath);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) {
                return null;
            }

            // Unprotect throws CryptographicException for data from another user or machine or for
            // tampered bytes; GetOrCreateToken treats that as corrupt and replaces the key.
            byte[] clear = ProtectedData.Unprotect(protectedValue , null , DataProtectionScope.CurrentUser);
            try {
                string value = Encoding.ASCII.GetString(clear);
                if (!DispatchMapClient.IsValidKey(value)) {
                    throw new InvalidDataException(StringTable.LoadString131());
                }

                return value;
            }
            finally {
                // Clears the decrypted bytes even when validation throws; the returned string
                // still holds the key in managed memory.
                CryptographicOperations.ZeroMemory(clear);
            }
        }

        /// <summary>
        /// Replaces the key atomically. Passing null removes it after revocation at the server.
        /// </summary>
        public void WriteToken(string token) {
            if (token == null) {
                // File.Delete does not throw when the file is absent, so removing an already
                // deleted key succeeds.
                File.Delete(tokenPath);
                return;
            }

            Directory.CreateDirectory(directory);
            byte[] clear = Encoding.ASCII.GetBytes(token);
            // Writing beside the target keeps the temporary file on the same volume, which the
            // rename relies on.
            string temporary = tokenPath + StringTable.LoadString13();
            try {
                File.WriteAllBytes(temporary , ProtectedData.Protect(clear , null , DataProtectionScope.CurrentUser));
                // Overwrite lets the rename replace an existing key, so readers see either the old
                // file or the new one, never a partial write.
                File.Move(temporary , tokenPath , true);
            }
            finally {
                CryptographicOperations.ZeroMemory(clear);
                // A process can be killed between DPAPI and atomic rename. Remove leftover protected material in that crash window.
                try {
                    // Runs after a successful move too, when the temporary path is already gone;
                    // only IO and access failures are ignored, so cleanup never masks the original
                    // exception.
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                }
            }
        }
    }
}
