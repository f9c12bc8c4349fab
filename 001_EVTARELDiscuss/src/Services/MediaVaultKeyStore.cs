/*
 * Hands out one 32-byte media key per keys directory and account scope, caching it in memory and
 * storing it on disk wrapped with DPAPI for the current Windows user plus scope-specific entropy.
 * GetOrCreateKey returns the cached key, or else unwraps the stored file, or else generates, wraps
 * and saves a new key through a temporary file and a move. DeleteAndZeroAccountKey and
 * ClearInMemoryKeys zero cached arrays in place. GetOrCreateKey returns the cached array itself,
 * so callers still holding it see zeros afterwards. One lock covers the cache and the key files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Persists a 256-bit AES key on disk, protected at rest with DPAPI under the
    /// <see cref="DataProtectionScope.CurrentUser"/> scope. The key is scoped per account
    /// and can be deleted from disk and zeroed in memory on demand.
    /// </summary>
    internal sealed class MediaVaultKeyStore
    {
        // Cached key bytes are zeroed by ClearInMemoryKeys() and DeleteAndZeroAccountKey()
        // before the reference is released.
        private readonly object _sync = new();
        /// <summary>
        /// Entries are keyed by full directory path plus normalized scope and compared
        /// case-insensitively, so "C:\Keys|Alice" and "c:\keys|alice" share one key.
        /// </summary>
        private readonly Dictionary<string, byte[]> _keysByCacheKey = new(StringComparer.OrdinalIgnoreCase);

        public byte[] GetOrCreateKey(string keysDir, string accountScopeKey)
        {
            // A null or blank scope becomes "_default"; otherwise only surrounding whitespace is
            // removed, and the result is used as-is in the file name and entropy.
            var normalizedScope = string.IsNullOrWhiteSpace(accountScopeKey)
                ? "_default"
                : accountScopeKey.Trim();

            // Resolving to a full path makes relative and absolute spellings of the same directory
            // share one cache entry.
            var keysDirectory = Path.GetFullPath(keysDir);
            var cacheKey = $"{keysDirectory}|{normalizedScope}";

            lock (_sync)
            {
                if (_keysByCacheKey.TryGetValue(cacheKey, out var cachedKey) && cachedKey.Length == MediaVaultCrypto.KeySizeBytes)
                {
                    return cachedKey;
                }

                Directory.CreateDirectory(keysDirectory);
                var keyPath = Path.Combine(keysDirectory, $"{normalizedScope}.key.dpapi");

                // Scope the DPAPI entropy with the account scope too, so even the same key bytes
                // can't be unwrapped by a different account on the same machine.
                var entropy = Encoding.UTF8.GetBytes("EVTAREL.Discuss.MediaVault.v1|" + normalizedScope);

                // A stored key is accepted only if it unwraps to exactly 32 bytes; any other
                // length is zeroed and the code falls through to generating a new key.
                if (File.Exists(keyPath))
                {
                    try
                    {
                        var blob = File.ReadAllBytes(keyPath);
                        var unprotected = ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);
                        if (unprotected.Length == MediaVaultCrypto.KeySizeBytes)
                        {
                            _keysByCacheKey[cacheKey] = unprotected;
                            return unprotected;
                        }

                        CryptographicOperations.ZeroMemory(unprotected);
                    }
                    catch (CryptographicException)
                    {
                        // Treat key bytes that cannot be unwrapped as missing — regenerate below.
                    }
                }

                // Generate a fresh random key and persist it DPAPI-protected.
                byte[] raw = RandomNumberGenerator.GetBytes(MediaVaultCrypto.KeySizeBytes);
                byte[] protectedBlob = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);

                // The GUID makes the temp name unique, and the move means the final key name only
                // ever receives a fully written blob.
                var tmpPath = Path.Combine(keysDirectory, $"{normalizedScope}_{Guid.NewGuid():N}.key.tmp");
                try
                {
                    File.WriteAllBytes(tmpPath, protectedBlob);
                    // overwrite replaces a key file that could not be unwrapped, so media
                    // encrypted under that earlier key can no longer be decrypted through this
                    // store.
                    File.Move(tmpPath, keyPath, overwrite: true);
                }
                finally
                {
                    // The temp file is still present only when the write or the move failed;
                    // removing it is best effort, and errors are logged, not thrown.
                    try
                    {
                        if (File.Exists(tmpPath))
                        {
                            File.Delete(tmpPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed(
                            "crypto",
                            "get_or_create_key_delete_file",
                            ex);
                    }
                }

                // The array cached here is the same one returned, so later zeroing reaches every
                // holder.
                _keysByCacheKey[cacheKey] = raw;
                return raw;
            }
        }

        /// <summary>
        /// Zeroes and removes the cached key before deleting the file, so the in-memory key is gone
        /// even when deletion fails and is only logged; scope and path normalization must stay
        /// identical to GetOrCreateKey or the wrong entry is targeted.
        /// </summary>
        public void DeleteAndZeroAccountKey(string keysDir, string accountScopeKey)
        {
            var normalizedScope = string.IsNullOrWhiteSpace(accountScopeKey)
                ? "_default"
                : accountScopeKey.Trim();

            var keysDirectory = Path.GetFullPath(keysDir);
            var cacheKey = $"{keysDirectory}|{normalizedScope}";

            lock (_sync)
            {
                if (_keysByCacheKey.Remove(cacheKey, out var inMemoryKey))
                {
                    CryptographicOperations.ZeroMemory(inMemoryKey);
                }

                try
                {
                    var keyPath = Path.Combine(keysDirectory, $"{normalizedScope}.key.dpapi");
                    if (File.Exists(keyPath))
                    {
                        File.Delete(keyPath);
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed(
                        "crypto",
                        "delete_and_zero_account_key_delete_file",
                        ex);
                }
            }
        }

        /// <summary>Zeroes every in-memory key this process has loaded.</summary>
        public void ClearInMemoryKeys()
        {
            // Key files stay on disk, so a later GetOrCreateKey reloads and re-caches them.
            lock (_sync)
            {
                foreach (var key in _keysByCacheKey.Values)
                {
                    CryptographicOperations.ZeroMemory(key);
                }

                _keysByCacheKey.Clear();
            }
        }
    }
}
