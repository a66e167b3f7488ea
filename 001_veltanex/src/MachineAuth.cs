/*
 * Loads, creates and deletes an RSA key in a named container of the machine-wide key store, and
 * answers an authentication challenge by signing it with that key. ParsePEMFile turns a PEM
 * private key into RSAParameters with a small DER reader. The DER reader walks one byte array with
 * a single cursor, so its calls must follow the order of the key's fields. Trim and Pad bring each
 * integer to the fixed width that RSAParameters import needs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace veltanex {
    /// <summary>
    /// The machine key in the machine key store, and the answer to the card's X-Auth-Challenge:
    /// the escaped Base64 RSA PKCS#1 v1.5 SHA-256 signature over challenge + session id.
    /// </summary>
    public static class MachineAuth {

        /// <summary>
        /// Read from the configuration on every access rather than cached.
        /// </summary>
        public static string KeyName {
            get { return VeltanexConfig.GetConfig("").MachineKeyName; }
        }

        /// <summary>
        /// UseMachineKeyStore puts the container in the machine-wide store. With existing set,
        /// UseExistingKey makes the provider throw CryptographicException instead of generating a
        /// key when the container is missing.
        /// </summary>
        private static CspParameters Csp(string name, bool existing) {
            var csp = new CspParameters { KeyContainerName = name, Flags = CspProviderFlags.UseMachineKeyStore };
            if (existing) csp.Flags |= CspProviderFlags.UseExistingKey;
            return csp;
        }

        /// <summary>
        /// Returns null when the container does not exist.
        /// </summary>
        public static RSACryptoServiceProvider GetKeyFromContainer(string name) {
            // The exception from a missing container becomes a null return here.
            try {
                return new RSACryptoServiceProvider(Csp(name, true));
            } catch (CryptographicException e) {
                Logging.Debug("No key in container " + name, e);
                return null;
            }
        }

        /// <summary>
        /// Without UseExistingKey, an existing container is opened as it is, and a new key is
        /// generated only when the container is absent.
        /// </summary>
        public static RSACryptoServiceProvider CreateKeyInContainer(string name) {
            return new RSACryptoServiceProvider(Csp(name, false));
        }

        public static bool DeleteKeyFromContainer(string name) {
            RSACryptoServiceProvider key = GetKeyFromContainer(name);
            if (key == null) return false;
            // Clearing with PersistKeyInCsp off removes the key from the container. It is not just
            // the release of the in-memory handle.
            key.PersistKeyInCsp = false;
            key.Clear();
            return true;
        }

        public static string GetAuthResponse(RSACryptoServiceProvider key, string challenge, string sessionID) {
            // The challenge and session id are joined with no separator before being UTF-8
            // encoded.
            byte[] signature = key.SignData(Encoding.UTF8.GetBytes(challenge + sessionID), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Base64 can contain '+', '/' and '=', which EscapeDataString turns into %2B, %2F and
            // %3D.
            return Uri.EscapeDataString(Convert.ToBase64String(signature));
        }

        /// <summary>
        /// Reads a PEM "RSA PRIVATE KEY" (PKCS#1) or unencrypted "PRIVATE KEY" (PKCS#8).
        /// </summary>
        public static bool ParsePEMFile(string path, out RSAParameters p) {
            p = new RSAParameters();
            try {
                // Group 1 captures "RSA " in the BEGIN line, which tells PKCS#1 from PKCS#8. The
                // body cannot contain '-', and whitespace in it is ignored by FromBase64String.
                Match m = Regex.Match(File.ReadAllText(path), "-----BEGIN (RSA )?PRIVATE KEY-----(?<body>[^-]*)-----END (RSA )?PRIVATE KEY-----");
                if (!m.Success) return false;
                var der = new DerReader(Convert.FromBase64String(m.Groups["body"].Value));
                // Enter only skips the outer SEQUENCE header, so the following reads land on its
                // contents.
                der.Enter(0x30);
                der.Read(0x02); // version
                if (!m.Groups[1].Success) {
                    // PKCS#8: AlgorithmIdentifier, then the PKCS#1 key in an OCTET STRING
                    der.Read(0x30);
                    // A new reader over the OCTET STRING's contents then reads the inner PKCS#1
                    // key the same way.
                    der = new DerReader(der.Read(0x04));
                    der.Enter(0x30);
                    der.Read(0x02);
                }
                // Example: a 2048-bit modulus is a 257-byte DER INTEGER with a leading zero. Trim
                // gives 256 bytes, so half = (256 + 1) / 2 = 128.
                byte[] n = Trim(der.Read(0x02));
                int half = (n.Length + 1) / 2;
                p.Modulus = n;
                p.Exponent = Trim(der.Read(0x02));
                // D is padded to the modulus length, and the five CRT values are padded to half of
                // it.
                p.D = Pad(der.Read(0x02), n.Length);
                p.P = Pad(der.Read(0x02), half);
                p.Q = Pad(der.Read(0x02), half);
                p.DP = Pad(der.Read(0x02), half);
                p.DQ = Pad(der.Read(0x02), half);
                p.InverseQ = Pad(der.Read(0x02), half);
                return true;
            } catch (Exception e) {
                Logging.Debug("Unable to parse PEM file " + path, e);
                return false;
            }
        }

        /// <summary>
        /// Strips leading zero bytes but always keeps at least one, so { 0, 0 } becomes { 0 }.
        /// </summary>
        private static byte[] Trim(byte[] b) {
            int i = 0;
            while (i < b.Length - 1 && b[i] == 0) i++;
            byte[] r = new byte[b.Length - i];
            Array.Copy(b, i, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// Left-pads with zeros after trimming. Example: a 127-byte P with half = 128 gets one zero
        /// in front.
        /// </summary>
        private static byte[] Pad(byte[] b, int length) {
            b = Trim(b);
            if (b.Length > length) throw new FormatException("Integer too long");
            byte[] r = new byte[length];
            Array.Copy(b, 0, r, length - b.Length, b.Length);
            return r;
        }

        private class DerReader {
            private readonly byte[] data;
            private int pos;

            public DerReader(byte[] data) {
                this.data = data;
            }

            /// <summary>
            /// Consumes the tag and the length and leaves pos at the first content byte.
            /// </summary>
            private int Header(byte tag) {
                if (data[pos++] != tag) throw new FormatException("Unexpected DER tag");
                int len = data[pos++];
                // Long form: the low 7 bits give the number of length bytes. Example: 82 04 A3
                // means 2 bytes, so the length is 0x04A3 = 1187.
                if (len > 0x80) {
                    int bytes = len & 0x7f;
                    len = 0;
                    while (bytes-- > 0) len = (len << 8) | data[pos++];
                }
                if (len < 0 || pos + len > data.Length) throw new FormatException("DER length out of range");
                return len;
            }

            public void Enter(byte tag) {
                Header(tag);
            }

            /// <summary>
            /// Returns a copy of the contents and moves the cursor past them.
            /// </summary>
            public byte[] Read(byte tag) {
                int len = Header(tag);
                byte[] r = new byte[len];
                Array.Copy(data, pos, r, 0, len);
                pos += len;
                return r;
            }
        }
    }
}
