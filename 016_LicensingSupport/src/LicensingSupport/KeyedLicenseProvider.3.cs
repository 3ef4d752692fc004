/*
 * Checks a license blob against a public key that is loaded once from an encrypted embedded
 * resource and cached in the shared keyParameters field. The first call reads and decrypts the
 * resource, then parses the key components from it in a fixed order. Each call then splits the
 * blob into a length-prefixed header and a trailing part, and passes both to VerifySignature.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;

namespace LicensingSupport
{
    partial class KeyedLicenseProvider : LicenseProvider
    {
        internal partial class LicenseKeyStore
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static bool IsLicenseValid(byte[] e)
            {
                try
                {
                    try
                    {
                        // The key is parsed only while the cached field is null, so later calls
                        // reuse it. If loading throws, the empty catch below lets the method go on
                        // to verification with whatever state the field was left in.
                        if (keyParameters == null)
                        {
                            BinaryReader reader = new BinaryReader(typeof(CryptoHelper.ResourceHost).Assembly.GetManifestResourceStream(CryptoHelper.ResourceHost.GetString(6736)));
                            reader.BaseStream.Position = 0;
                            byte[] bytes = reader.ReadBytes((int)reader.BaseStream.Length);
                            byte[] key = new byte[32]; // key placeholder
                            byte[] iv = new byte[16]; // IV placeholder
                            SymmetricAlgorithm cipher = CryptoHelper.ResourceHost.CreateAlgorithm();
                            cipher.Mode = CipherMode.CBC;
                            ICryptoTransform ct = cipher.CreateDecryptor(key, iv);
                            MemoryStream ms = new MemoryStream();
                            CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write);
                            cs.Write(bytes, 0, bytes.Length);
                            // FlushFinalBlock decrypts the last block. A wrong key or corrupt data
                            // makes it throw, which the inner catch absorbs.
                            cs.FlushFinalBlock();
                            byte[] plain = ms.ToArray();
                            ms.Close();
                            cs.Close();
                            reader.Close();
                            keyParameters = new KeyParameters(1024);
                            // ReadComponent advances num by reference, so the components must be
                            // read in exactly this order.
                            int num = 0;
                            keyParameters.Modulus = new KeyComponent(ReadComponent(ref num, plain));
                            keyParameters.Exponent = new KeyComponent(ReadComponent(ref num, plain));
                            // If bytes remain after the modulus and exponent, the private
                            // components follow and are read as well.
                            if (num < plain.Length - 1)
                            {
                                keyParameters.D = new KeyComponent(ReadComponent(ref num, plain));
                                keyParameters.P = new KeyComponent(ReadComponent(ref num, plain));
                                keyParameters.Q = new KeyComponent(ReadComponent(ref num, plain));
                                keyParameters.DP = new KeyComponent(ReadComponent(ref num, plain));
                                keyParameters.DQ = new KeyComponent(ReadComponent(ref num, plain));
                                keyParameters.InverseQ = new KeyComponent(ReadComponent(ref num, plain));
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (e == null) return false;
                    MemoryStream ms2 = new MemoryStream(e);
                    BinaryReader reader2 = new BinaryReader(ms2);
                    ms2.Position = 0;
                    // The blob starts with a 4-byte length, followed by that many header bytes.
                    // For a 100-byte blob whose length is 20, the header is bytes 4 to 23 and pass
                    // gets the remaining 76 bytes.
                    byte[] header = reader2.ReadBytes(reader2.ReadInt32());
                    byte[] pass = reader2.ReadBytes((int)(ms2.Length - 4 - header.Length));
                    reader2.Close();
                    if (VerifySignature(keyParameters, pass, header)) return true;
                    return false;
                }
                catch
                {
                    // A blob shorter than 4 bytes, a negative or oversized length, or any other
                    // failure returns false instead of throwing.
                    return false;
                }
            }
        }
    }
}
