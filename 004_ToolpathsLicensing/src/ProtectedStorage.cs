/*
 * Encrypts and decrypts small byte blobs for the current user, choosing the method by operating
 * system on each call. On Windows it calls DPAPI in the current-user scope. On macOS it seals data
 * with AES-GCM under a 32-byte key stored as a generic password in the default keychain, creating
 * that key on first use. Every macOS call uses the same keychain item, so sealed data opens only
 * while that item still holds the key that sealed it. Other platforms get
 * PlatformNotSupportedException, and null or empty input returns an empty array everywhere.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Toolpaths.Licensing
{
    /// <summary>
    /// Thin abstraction over at-rest encryption for the license snapshot.
    ///
    /// Windows uses DPAPI (per-user data-protection scope). macOS uses a keychain-backed AES/GCM
    /// seal. Format on Mac: nonce(12) ‖ ciphertext ‖ tag(16), key sourced from Keychain service
    /// "com.toolpaths.license.snapshot".
    /// </summary>
    internal static class ProtectedStorage
    {
        /// <summary>
        /// AES-256 key length in bytes.
        /// </summary>
        private const int MacKeySize = 32;
        /// <summary>
        /// 12 bytes is the only nonce size AesGcm supports.
        /// </summary>
        private const int MacNonceSize = 12;
        /// <summary>
        /// Full 16-byte tag, also passed to the AesGcm constructor.
        /// </summary>
        private const int MacTagSize = 16;
        /// <summary>
        /// The service and account names together identify the single keychain item that holds the
        /// key.
        /// </summary>
        private const string MacServiceName = "com.toolpaths.license.snapshot";
        private const string MacAccountName = "cloudlease-key";
        private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>SecKeychainAddGenericPassword</summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainAddGenericPassword")]
        private static extern int SecKeychainAddGenericPassword(
            IntPtr keychain,
            uint serviceNameLength,
            [MarshalAs(UnmanagedType.LPStr)] string serviceName,
            uint accountNameLength,
            [MarshalAs(UnmanagedType.LPStr)] string accountName,
            uint passwordLength,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] passwordData,
            out IntPtr itemRef);

        /// <summary>SecKeychainFindGenericPassword</summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainFindGenericPassword")]
        private static extern int SecKeychainFindGenericPassword(
            IntPtr keychainOrArray,
            uint serviceNameLength,
            [MarshalAs(UnmanagedType.LPStr)] string serviceName,
            uint accountNameLength,
            [MarshalAs(UnmanagedType.LPStr)] string accountName,
            out uint passwordLength,
            out IntPtr passwordData,
            out IntPtr itemRef);

        /// <summary>SecKeychainItemFreeContent</summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemFreeContent")]
        private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

        /// <summary>CFRelease</summary>
        [DllImport(CoreFoundationFramework, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr cf);

        /// <summary>
        /// OSStatus values from the keychain calls. Not found leads to key creation; a duplicate is
        /// treated as success.
        /// </summary>
        private const int ErrSecItemNotFound = -25300;
        private const int ErrSecDuplicateItem = -25299;

        public static byte[] Protect(byte[] plain)
        {
            // Empty input skips encryption entirely, so an empty result never comes from
            // decryption.
            if (plain == null || plain.Length == 0) return Array.Empty<byte>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return ProtectWindows(plain);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return ProtectMac(plain);
            throw new PlatformNotSupportedException("Protected storage is only available on Windows and macOS.");
        }

        public static byte[] Unprotect(byte[] protectedData)
        {
            if (protectedData == null || protectedData.Length == 0) return Array.Empty<byte>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return UnprotectWindows(protectedData);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return UnprotectMac(protectedData);
            throw new PlatformNotSupportedException("Protected storage is only available on Windows and macOS.");
        }

        [SupportedOSPlatform("windows")]
        private static byte[] ProtectWindows(byte[] plain)
        {
            // Per-user DPAPI, no additional entropy.
            return ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        }

        [SupportedOSPlatform("windows")]
        private static byte[] UnprotectWindows(byte[] protectedData)
        {
            // Data protected by a different Windows user cannot be opened here; the call throws
            // instead.
            return ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        }

        private static byte[] ProtectMac(byte[] plain)
        {
            var key = GetOrCreateMacKey();
            var nonce = new byte[MacNonceSize];
            // Each call draws a fresh random nonce, which AES-GCM needs because the same key is
            // reused across calls.
            FillRandom(nonce);

            // Layout is nonce, ciphertext, tag. Example: a 100-byte input gives 12 + 100 + 16 =
            // 128 bytes.
            var output = new byte[MacNonceSize + plain.Length + MacTagSize];
            nonce.CopyTo(output, 0);

            using var aesGcm = new AesGcm(key, MacTagSize);
            aesGcm.Encrypt(
                nonce,
                plain,
                output.AsSpan(MacNonceSize, plain.Length),
                output.AsSpan(MacNonceSize + plain.Length, MacTagSize));

            return output;
        }

        private static byte[] UnprotectMac(byte[] protectedData)
        {
            // Anything shorter than 28 bytes cannot hold both a nonce and a tag.
            if (protectedData.Length < MacNonceSize + MacTagSize)
                throw new CryptographicException("Encrypted payload too small.");

            var key = GetOrCreateMacKey();
            var cipherLength = protectedData.Length - MacNonceSize - MacTagSize;
            if (cipherLength < 0)
                throw new CryptographicException("Encrypted payload corrupted.");

            var nonce    = protectedData.AsSpan(0, MacNonceSize);
            var cipher   = protectedData.AsSpan(MacNonceSize, cipherLength);
            var tag      = protectedData.AsSpan(MacNonceSize + cipherLength, MacTagSize);
            var plain    = new byte[cipherLength];

            using var aesGcm = new AesGcm(key, MacTagSize);
            // Throws CryptographicException when the tag does not match, for example after the
            // file changed or under a different key. The snapshot loader then treats the file as
            // unreadable.
            aesGcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }

        private static byte[] GetOrCreateMacKey()
        {
            // A stored key is always preferred; a new key is generated and stored only when the
            // keychain reports no item.
            if (TryReadMacKey(out var existing))
                return existing;

            var created = new byte[MacKeySize];
            FillRandom(created);
            if (!TryStoreMacKey(created))
                throw new InvalidOperationException("Unable to persist macOS keychain secret.");

            return created;
        }

        private static void FillRandom(byte[] buffer)
        {
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(buffer);
        }

        private static bool TryReadMacKey(out byte[] key)
        {
            // The lengths are character counts, which equal byte counts because both names are
            // ASCII. A zero keychain argument searches the default keychain list.
            int status = (int)SecKeychainFindGenericPassword(
                IntPtr.Zero,
                (uint)MacServiceName.Length,
                MacServiceName,
                (uint)MacAccountName.Length,
                MacAccountName,
                out uint length,
                out var data,
                out var itemRef);

            if (status == ErrSecItemNotFound)
            {
                key = Array.Empty<byte>();
                return false;
            }
            // Any other status, such as denied access, throws rather than creating a new key.
            if (status != 0)
                throw new InvalidOperationException($"Keychain read failed (OSStatus={status}).");

            try
            {
                key = new byte[(int)length];
                Marshal.Copy(data, key, 0, (int)length);
                return true;
            }
            finally
            {
                // The keychain memory is freed and the item reference released even if copying
                // fails.
                SecKeychainItemFreeContent(IntPtr.Zero, data);
                if (itemRef != IntPtr.Zero) CFRelease(itemRef);
            }
        }

        private static bool TryStoreMacKey(byte[] key)
        {
            int status = SecKeychainAddGenericPassword(
                IntPtr.Zero,
                (uint)MacServiceName.Length,
                MacServiceName,
                (uint)MacAccountName.Length,
                MacAccountName,
                (uint)key.Length,
                key,
                out var itemRef);

            // The item reference is released at once; only the status is used.
            if (itemRef != IntPtr.Zero) CFRelease(itemRef);
            if (status == 0) return true;
            if (status == ErrSecDuplicateItem) return true; // Another writer stored a key first.
            throw new InvalidOperationException($"Keychain write failed (OSStatus={status}).");
        }
    }
}
