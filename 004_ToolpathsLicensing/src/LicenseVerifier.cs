/*
 * Checks signed license keys of the form PREFIX.payload.signature and turns their JSON payload
 * into license details. Both public verifiers take the first non-blank line of the input and split
 * it at the first two dots. They base64url-decode the parts, then verify an ECDSA SHA-256
 * signature over the raw payload bytes with the embedded public key, and only after that parse the
 * JSON. TryVerify produces a LicenseInfo with edition flags. TryVerifyKeyEx also enforces a
 * required major version and type value and returns a SingleKeyInfo. Both report failure as false
 * plus a message in errors instead of throwing.
 */
using System;


using System.Security.Cryptography;

using System.Text;

using System.Collections.Generic;

using Newtonsoft.Json;



namespace Toolpaths.Licensing

{
    internal static class LicenseVerifier

    {

        /// <summary>
        /// Used only to check signatures; this text is parsed again on every verification.
        /// </summary>
        private static readonly string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZR3qv3baUJcryM1nInalnvWnu/7/
o7mjH4GJKGBq0Z6lGLXJgKFSh1ItUV0AuSRrg2Ul5hEoSmdgS1tyiTPeOQ==
-----END PUBLIC KEY-----";



        /// <summary>
        /// Bound by JSON property names. A property missing from the payload keeps its default of 0
        /// or null, which the schema check treats as invalid for v and m.
        /// </summary>
        private class PayloadV2

        {

            public long i { get; set; }   // issuedAt unix seconds

            public string s { get; set; } // nonce

            public int v { get; set; }    // schema version

            public int maj { get; set; }  // major version

            public int m { get; set; }    // feature flags

            public int? x { get; set; }   // expiry as unix day

            public int t { get; set; }    // license type (0 or 1)
        }



        /// <summary>
        /// Result of TryVerifyKeyEx. IsFull is true and ExpiryUtc is null for keys without an
        /// expiry day, and Features keeps every flag bit from the payload.
        /// </summary>
        public sealed class SingleKeyInfo
        {
            public FeatureFlags Features { get; set; }
            public bool IsFull { get; set; }
            public DateTime? ExpiryUtc { get; set; }
            public int SchemaVersion { get; set; }
            public int? Major { get; set; }
            public LicenseType Type { get; set; }
            public string Prefix { get; set; } = string.Empty;
        }



        /// <summary>
        /// 86,400, used to turn a day number into seconds.
        /// </summary>
        private const int SecondsPerDay = 24 * 60 * 60;



        // ---------- V2 verification ----------

        public static bool TryVerify(string keyString, out LicenseInfo info, out List<string> errors)

        {

            info = new LicenseInfo();

            errors = new List<string>();



            if (string.IsNullOrWhiteSpace(keyString))

            {

                errors.Add("Empty key.");

                return false;

            }



            try

            {

                // Only the first non-blank line counts, so any text pasted after the key is
                // ignored.
                var raw = SanitizeFirstLine(keyString);

                if (!TrySplitDotsOnly(raw, out var prefix, out var payloadBytes, out var sigRaw, out var parseErr))

                {

                    errors.Add(parseErr);

                    return false;

                }



                // The signature is checked on the decoded bytes before any JSON parsing, so
                // payload content is only read from signed data.
                if (!VerifySignature(payloadBytes, sigRaw))

                {

                    errors.Add("Invalid signature.");

                    return false;

                }



                var payloadJson = Encoding.UTF8.GetString(payloadBytes);

                var v2 = JsonConvert.DeserializeObject<PayloadV2>(payloadJson);

                // Schema gate: v must be at least 2 and m must be nonzero. Anything else ends in
                // the schema error, including JSON that deserialises to null.
                if (v2 != null && v2.v >= 2 && v2.m != 0)

                {

                    var now = DateTime.UtcNow;

                    var issued = DateTimeOffset.FromUnixTimeSeconds(v2.i).UtcDateTime;

                    // Tolerates clock drift at the issuer. A key stamped 4 minutes ahead of local
                    // UTC passes; one stamped 6 minutes ahead is rejected. Past issue times are
                    // never rejected.
                    var skew = TimeSpan.FromMinutes(5);

                    if (issued - now > skew)

                    {

                        errors.Add("Key not yet valid (issued-at in the future).");

                        return false;

                    }



                    DateTime expiry = DateTime.MaxValue;

                    bool isTrial = false;

                    if (v2.x.HasValue)

                    {

                        // Converts the day number to the last second of that UTC day, so the key
                        // stays valid through the whole day. Example: x = 1 gives 86,400 + 86,399
                        // = 172,799 seconds after the Unix epoch. The long cast keeps the
                        // multiplication from overflowing int.
                        var endOfDay = (long)v2.x.Value * SecondsPerDay + (SecondsPerDay - 1);

                        expiry = DateTimeOffset.FromUnixTimeSeconds(endOfDay).UtcDateTime;



                        if (now > expiry)

                        {

                            errors.Add("License expired.");

                            return false;

                        }

                        // Any key with an expiry day counts as a trial here. A key without one
                        // keeps DateTime.MaxValue as its expiry.
                        isTrial = true;

                    }



                    Edition edition = Edition.None;

                    // Only the Fdm and Cnc bits map into Edition; other bits in m do not appear in
                    // the edition flags.
                    var ff = (FeatureFlags)v2.m;

                    if ((ff & FeatureFlags.Fdm) != 0) edition |= Edition.Fdm;

                    if ((ff & FeatureFlags.Cnc) != 0) edition |= Edition.Cnc;



                    info = new LicenseInfo

                    {

                        EditionFlags = edition,

                        ExpiresUtc = expiry,

                        IssuedAtUtc = issued,

                        Nonce = v2.s,

                        Version = v2.v,

                        Prefix = prefix,

                        RawPayloadJson = payloadJson,

                        IsTrial = isTrial

                    };

                    return true;

                }



                errors.Add("Invalid payload JSON or schema.");

                return false;

            }

            catch (Exception ex)

            {

                // Unexpected exceptions, such as malformed JSON, are returned as the error text.
                errors.Add(ex.Message);

                return false;

            }

        }



        // ---------- V2+ verification with major support ----------

        public static bool TryVerifyKeyEx(string keyString, int? requiredMajor, out SingleKeyInfo info, out List<string> errors)

        {

            info = new SingleKeyInfo();

            errors = new List<string>();



            if (string.IsNullOrWhiteSpace(keyString))

            {

                errors.Add("Empty key.");

                return false;

            }



            try

            {

                var raw = SanitizeFirstLine(keyString);

                if (!TrySplitDotsOnly(raw, out var prefix, out var payloadBytes, out var sigRaw, out var parseErr))

                {

                    errors.Add(parseErr);

                    return false;

                }



                if (!VerifySignature(payloadBytes, sigRaw))

                {

                    errors.Add("Invalid signature.");

                    return false;

                }



                var payloadJson = Encoding.UTF8.GetString(payloadBytes);

                var v2 = JsonConvert.DeserializeObject<PayloadV2>(payloadJson);

                if (v2 != null && v2.v >= 2 && v2.m != 0)

                {

                    var now = DateTime.UtcNow;

                    var issued = DateTimeOffset.FromUnixTimeSeconds(v2.i).UtcDateTime;

                    var skew = TimeSpan.FromMinutes(5);

                    if (issued - now > skew)

                    {

                        errors.Add("Key not yet valid (issued-at in the future).");

                        return false;

                    }



                    // Skipped when requiredMajor is null. Otherwise the key's major must match
                    // exactly, so a major-2 key fails for plugin major 3.
                    if (requiredMajor.HasValue && v2.maj != requiredMajor.Value)

                    {

                        errors.Add($"Key for major {v2.maj} not valid for plugin major {requiredMajor.Value}.");

                        return false;

                    }



                    // Type values other than 0 and 1 are rejected before the cast, so Type always
                    // holds one of those two values.
                    if (v2.t != 0 && v2.t != 1)

                    {

                        errors.Add("License key missing required type field (v3 schema required).");

                        return false;

                    }



                    var typ = (LicenseType)v2.t;



                    DateTime? expiry = null;

                    bool isFull = true;

                    if (v2.x.HasValue)

                    {

                        var endOfDay = (long)v2.x.Value * SecondsPerDay + (SecondsPerDay - 1);

                        var exp = DateTimeOffset.FromUnixTimeSeconds(endOfDay).UtcDateTime;

                        if (now > exp)

                        {

                            errors.Add("License expired.");

                            return false;

                        }

                        expiry = exp;

                        // A key with an expiry day is not full. One without an expiry day has no
                        // expiry and IsFull stays true.
                        isFull = false;

                    }



                    info = new SingleKeyInfo

                    {

                        Features = (FeatureFlags)v2.m,

                        IsFull = isFull,

                        ExpiryUtc = expiry,

                        SchemaVersion = v2.v,

                        Major = v2.maj,

                        Prefix = prefix,

                        Type = typ,
                    };

                    return true;

                }



                errors.Add("Invalid payload JSON or schema.");

                return false;

            }

            catch (Exception ex)

            {

                errors.Add(ex.Message);

                return false;

            }

        }



        // ---------- Parsing & crypto helpers ----------

        private static bool TrySplitDotsOnly(

            string s,

            out string prefix,

            out byte[] payloadBytes,

            out byte[] sigRaw,

            out string error)

        {

            prefix = string.Empty;

            payloadBytes = null!;

            sigRaw = null!;

            error = string.Empty;



            if (string.IsNullOrEmpty(s))

            {

                error = "Empty key.";

                return false;

            }



            // Splits at the first two dots only. The signature part is everything after the second
            // dot, so any extra dots end up there and fail decoding. Example: 'AB.xyz.sig' gives
            // prefix 'AB', payload 'xyz' and signature 'sig'.
            var first = s.IndexOf('.');

            var second = first >= 0 ? s.IndexOf('.', first + 1) : -1;



            // first <= 0 rejects a missing dot or an empty prefix. second <= first catches a
            // missing second dot, where second is -1.
            if (first <= 0 || second <= first)

            {

                error = "Key must be PREFIX.<payload_b64url>.<sig_b64url> (dots only).";

                return false;

            }



            prefix = s.Substring(0, first);

            var payloadB64 = s.Substring(first + 1, second - first - 1);

            var sigB64 = s.Substring(second + 1);



            if (payloadB64.Length == 0 || sigB64.Length == 0)

            {

                error = "Empty payload or signature.";

                return false;

            }



            // Both '~' and '_' are accepted for the same base64url character.
            payloadB64 = payloadB64.Replace("~", "_");

            sigB64 = sigB64.Replace("~", "_");



            try

            {

                payloadBytes = Base64UrlDecode(payloadB64);

                sigRaw = Base64UrlDecode(sigB64);

            }

            catch (Exception ex)

            {

                error = "Base64 decode failed: " + ex.Message;

                return false;

            }



            // The verifier reads the fixed-field format, two equal halves concatenated, so any
            // other length is rejected here before the crypto call.
            if (sigRaw.Length != 64)

            {

                error = $"Signature must be 64 bytes; got {sigRaw.Length}.";

                return false;

            }



            return true;

        }



        /// <summary>
        /// Takes the first non-blank line, trims it and turns en and em dashes into hyphens, the
        /// same normalisation the file readers use. Returns an empty string if every line is blank.
        /// </summary>
        private static string SanitizeFirstLine(string raw)

        {

            foreach (var line in raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))

            {

                var trimmed = line.Trim();

                if (!string.IsNullOrEmpty(trimmed))

                    return trimmed.Replace("–", "-").Replace("—", "-");

            }

            return string.Empty;

        }



        /// <summary>
        /// Maps base64url to standard base64 and restores the padding. Example: a 22-character
        /// string (22 % 4 = 2) gets '=='. A remainder of 1 is never valid, so
        /// Convert.FromBase64String throws, and TrySplitDotsOnly reports that as a decode failure.
        /// </summary>
        private static byte[] Base64UrlDecode(string s)

        {

            s = s.Replace('-', '+').Replace('_', '/');

            switch (s.Length % 4)

            {

                case 2: s += "=="; break;

                case 3: s += "="; break;

            }

            return Convert.FromBase64String(s);

        }



        private static bool VerifySignature(byte[] payload, byte[] sigRaw)

        {

            try

            {

                // Each call creates a new ECDsa instance and imports the key from the PEM again.
                using var ecdsa = ECDsa.Create();

                var der = ReadPemPublicKey(PublicKeyPem);

                ecdsa.ImportSubjectPublicKeyInfo(der, out _);



                // The hash is SHA-256 over the exact payload bytes, and the signature is read as
                // raw r and s concatenated, not as DER.
                return ecdsa.VerifyData(

                    data: payload,

                    signature: sigRaw,

                    hashAlgorithm: HashAlgorithmName.SHA256,

                    signatureFormat: DSASignatureFormat.IeeeP1363FixedFieldConcatenation

                );

            }

            catch (Exception ex)

            {

                // Any exception, such as a failed key import, is logged and counted as an invalid
                // signature.
                ToolpathsDebugLog.Write("License signature verifier exception: " + ex.GetType().Name + ": " + ex.Message);

                return false;

            }

        }



        /// <summary>
        /// Strips the PEM armour lines and line breaks, then decodes the base64 body to the DER
        /// SubjectPublicKeyInfo that ImportSubjectPublicKeyInfo expects. Throws if either armour
        /// line is missing.
        /// </summary>
        private static byte[] ReadPemPublicKey(string pem)

        {

            const string hdr = "-----BEGIN PUBLIC KEY-----";

            const string ftr = "-----END PUBLIC KEY-----";

            int i = pem.IndexOf(hdr, StringComparison.Ordinal);

            int j = pem.IndexOf(ftr, StringComparison.Ordinal);

            if (i < 0 || j < 0) throw new ArgumentException("Invalid PEM.");

            var b64 = pem.Substring(i + hdr.Length, j - (i + hdr.Length))

                         .Replace("\r", "").Replace("\n", "").Trim();

            return Convert.FromBase64String(b64);

        }

    }

}
