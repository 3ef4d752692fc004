/*
 * Reads, compares and writes an encrypted license record that is bound to the machine. ValidateKey
 * compares a stored key with keys generated for this machine, segment by segment, trying up to
 * three generators and then a fixed prefix, and reports which segments matched. The load methods
 * read candidate records from the registry, the assembly folder, lettered folders under Documents
 * and fixed drives, and common application data. Each candidate replaces the caller's ref record
 * only when its Timestamp is newer. SaveLicense writes one record to all of the same places. Each
 * location sits in its own try/catch, so a failure at one location does not stop the rest.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Management;
using System.Web;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;

namespace LicensingSupport
{
    partial class KeyedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Returns true when the stored key is within tolerance of a key generated for this
        /// machine. The ref flags report per-segment matches from the first generator only, and
        /// they are set whether or not that segment is enabled. Store.Key must be at least 29
        /// characters, or the Substring calls throw; this method does not catch that.
        /// </summary>
        internal static bool ValidateKey(int tolerance, LicenseKeyStore store, ref bool segment2Matched, ref bool segment3Matched, ref bool segment4Matched, ref bool segment5Matched, ref bool segment1Matched, ref bool segment6Matched)
        {
            segment2Matched = false;
            segment3Matched = false;
            segment4Matched = false;
            segment5Matched = false;
            segment1Matched = false;
            segment6Matched = false;
            // The expected key must be 29 characters: six 4-character segments at offsets 0, 5,
            // 10, 15, 20 and 25, each followed by one separator character. The last segment has no
            // separator after it.
            string expected = GenerateMachineKey(store.UseSegment2, store.UseSegment3, store.UseSegment4, store.UseSegment5, store.UseSegment1, store.UseSegment6, true);
            // A generated key of any other length makes the method return false at once, whatever
            // the stored key holds.
            if (expected.Length == 29)
            {
                int mismatches = 0;

                // Only enabled segments count towards mismatches. The matched flag just below is
                // set on equality alone, even for a disabled segment.
                if (store.UseSegment1 && store.Key.Substring(0, 4) != expected.Substring(0, 4))
                {
                    mismatches++;
                }
                if (store.Key.Substring(0, 4) == expected.Substring(0, 4))
                {
                    segment1Matched = true;
                }

                if (store.UseSegment2 && store.Key.Substring(5, 4) != expected.Substring(5, 4))
                {
                    mismatches++;
                }
                if (store.Key.Substring(5, 4) == expected.Substring(5, 4))
                {
                    segment2Matched = true;
                }
                
                // Segment 3 also passes when IsAcceptedThirdSegment approves it. This extra
                // acceptance applies only to this first comparison, not to the V2 and V3 passes
                // below.
                if (store.UseSegment3 && store.Key.Substring(10, 4) != expected.Substring(10, 4) && !IsAcceptedThirdSegment(store.Key.Substring(10, 4)))
                {
                    mismatches++;
                }
                if (store.Key.Substring(10, 4) == expected.Substring(10, 4))
                {
                    segment3Matched = true;
                }
                else if (IsAcceptedThirdSegment(store.Key.Substring(10, 4)))
                {
                    segment3Matched = true;
                }

                if (store.UseSegment4 && store.Key.Substring(15, 4) != expected.Substring(15, 4))
                {
                    mismatches++;
                }
                if (store.Key.Substring(15, 4) == expected.Substring(15, 4))
                {
                    segment4Matched = true;
                }

                if (store.UseSegment5 && store.Key.Substring(20, 4) != expected.Substring(20, 4) && !IsAcceptedFifthSegment(store.Key.Substring(20, 4)))
                {
                    mismatches++;
                }
                if (store.Key.Substring(20, 4) == expected.Substring(20, 4))
                {
                    segment5Matched = true;
                }
                else if (IsAcceptedFifthSegment(store.Key.Substring(20, 4)))
                {
                    segment5Matched = true;
                }

                if (store.UseSegment6 && store.Key.Substring(25, 4) != expected.Substring(25, 4))
                {
                    mismatches++;
                }
                if (store.Key.Substring(25, 4) == expected.Substring(25, 4))
                {
                    segment6Matched = true;
                }

                // The fallbacks run only when mismatches exceed AllowedMismatches. For example,
                // with AllowedMismatches 1 and two enabled segments differing, 1 - 2 < 0, so the
                // V2 key is tried next.
                if (store.AllowedMismatches - mismatches < 0)
                {
                    // If V2 does not produce 29 characters, mismatches keeps its count from the
                    // first pass. The V3 check below then sees that same count.
                    expected = GenerateMachineKeyV2(store.UseSegment2, store.UseSegment3, store.UseSegment4, store.UseSegment5, store.UseSegment1, store.UseSegment6, true);
                    if (expected.Length == 29)
                    {
                        // The count restarts so that each generator is judged on its own
                        // mismatches. Segments 3 and 5 get no special acceptance here.
                        mismatches = 0;
                        if (store.UseSegment1 && store.Key.Substring(0, 4) != expected.Substring(0, 4))
                        {
                            mismatches++;
                        }
                        if (store.UseSegment2 && store.Key.Substring(5, 4) != expected.Substring(5, 4))
                        {
                            mismatches++;
                        }
                        if (store.UseSegment3 && store.Key.Substring(10, 4) != expected.Substring(10, 4))
                        {
                            mismatches++;
                        }
                        if (store.UseSegment4 && store.Key.Substring(15, 4) != expected.Substring(15, 4))
                        {
                            mismatches++;
                        }
                        if (store.UseSegment5 && store.Key.Substring(20, 4) != expected.Substring(20, 4))
                        {
                            mismatches++;
                        }
                        if (store.UseSegment6 && store.Key.Substring(25, 4) != expected.Substring(25, 4))
                        {
                            mismatches++;
                        }
                    }
                    if (store.AllowedMismatches - mismatches < 0)
                    {
                        // This is the third generator, used only when the V2 pass also exceeds
                        // AllowedMismatches.
                        expected = GenerateMachineKeyV3(store.UseSegment2, store.UseSegment3, store.UseSegment4, store.UseSegment5, store.UseSegment1, store.UseSegment6, true);
                        if (expected.Length == 29)
                        {
                            mismatches = 0;
                            if (store.UseSegment1 && store.Key.Substring(0, 4) != expected.Substring(0, 4))
                            {
                                mismatches++;
                            }
                            if (store.UseSegment2 && store.Key.Substring(5, 4) != expected.Substring(5, 4))
                            {
                                mismatches++;
                            }
                            if (store.UseSegment3 && store.Key.Substring(10, 4) != expected.Substring(10, 4))
                            {
                                mismatches++;
                            }
                            if (store.UseSegment4 && store.Key.Substring(15, 4) != expected.Substring(15, 4))
                            {
                                mismatches++;
                            }
                            if (store.UseSegment5 && store.Key.Substring(20, 4) != expected.Substring(20, 4))
                            {
                                mismatches++;
                            }
                            if (store.UseSegment6 && store.Key.Substring(25, 4) != expected.Substring(25, 4))
                            {
                                mismatches++;
                            }
                        }
                        if (store.AllowedMismatches - mismatches < 0)
                        {
                            // The last fallback compares the whole stored key with GetKeyPrefix
                            // rather than segment by segment.
                            expected = GetKeyPrefix();
                            // An exact match clears all mismatches, but only when the prefix is
                            // not the single string "1".
                            if (store.Key == expected && expected != "1")
                            {
                                mismatches = 0;
                            }
                        }
                    }
                }

                // The final verdict uses the tolerance argument, not AllowedMismatches. For
                // example, after a V2 pass with 0 mismatches, tolerance 1 gives 1 - 0 ≥ 0, so the
                // method returns true.
                if (tolerance - mismatches < 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the license from the current user's registry into the ref record. When
        /// includeRegistryName is set, the RegistryLicenseName key is read first, then
        /// DefaultLicenseName. Because replacement needs a strictly newer Timestamp, the earlier
        /// read wins a tie.
        /// </summary>
        internal static void LoadLicense(ref LicenseRecord license, string registryPath, bool includeRegistryName)
        {
            if (includeRegistryName)
            {
                ReadLicenseFromRegistry(ref license, registryPath, RegistryLicenseName);
            }
            ReadLicenseFromRegistry(ref license, registryPath, DefaultLicenseName);
        }

        /// <summary>
        /// Looks up the subkey registryPath plus licenseName plus ".key" under HKEY_CURRENT_USER
        /// and decrypts its "Value" string with CipherKey and CipherIv. Any exception, including a
        /// missing value or a decrypt failure, is swallowed and leaves the ref record as it was.
        /// </summary>
        internal static void ReadLicenseFromRegistry(ref LicenseRecord license, string registryPath, string licenseName)
        {
            try
            {
                string primaryPath = KeyedLicenseProvider.StoragePaths.PrimaryRegistryPath;
                string secondaryPath = KeyedLicenseProvider.StoragePaths.SecondaryRegistryPath;
                string keyName = licenseName + @".key";
                RegistryKey root = null;
                root = Registry.CurrentUser;
                RegistryKey key = null;
                // With no explicit path, the primary storage path is tried first. The secondary
                // path is used only if the primary subkey does not exist.
                if (registryPath == null)
                {
                    key = root.OpenSubKey(primaryPath + keyName, false);
                    if (key == null)
                    {
                        key = root.OpenSubKey(secondaryPath + keyName, false);
                    }
                }
                else
                {
                    key = root.OpenSubKey(registryPath + keyName, false);
                }
                if (key != null)
                {
                    LicenseRecord candidate = new LicenseRecord();
                    candidate.LoadFromString((string)(key.GetValue(@"Value")), CipherKey, CipherIv);
                    // A null ref record simply takes the candidate. The timestamp test that
                    // follows then compares the candidate with itself and changes nothing.
                    if (license == null)
                    {
                        license = candidate;
                    }
                    if (candidate.Timestamp > license.Timestamp)
                    {
                        license = candidate;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for the license file next to the assembly that defines type, then in lettered
        /// folders under Documents and at the root of each fixed NTFS drive. At every step it keeps
        /// whichever record has the newest Timestamp.
        /// </summary>
        internal static void LoadLicenseFromLocations(ref LicenseRecord license, Type type, string licenseName)
        {
            string fileName = DefaultLicenseName;
            if (licenseName != null && licenseName.Length > 0)
            {
                fileName = licenseName;
            }
            try
            {
                // The assembly's Location is used only when it is non-empty and points to an
                // existing file. This skips the assembly folder when Location is empty.
                if (type.Assembly.Location.ToString().Length > 0 && File.Exists(type.Assembly.Location.ToString()))
                {
                    LicenseRecord candidate = new LicenseRecord();
                    string content = ReadLicenseFile(Path.GetDirectoryName(type.Assembly.Location.ToString()), fileName);
                    if (content != null && content.Length > 0)
                    {
                        candidate.LoadFromString(content, CipherKey, CipherIv);
                        if (license == null)
                        {
                            license = candidate;
                        }
                        if (candidate.Timestamp > license.Timestamp)
                        {
                            license = candidate;
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The first UTF-8 byte of the file name seeds the folder letter. The fileName here
                // is never empty, because an empty licenseName falls back to DefaultLicenseName.
                int letterSeed = Encoding.UTF8.GetBytes(fileName)[0];
                letterSeed &= 0xFF;
                // A byte above 26 is cut to its low four bits, so the seed ends up in the range
                // 0x40 to 0x5A. For example, "lic" starts with 0x6C (108), which becomes 12, and
                // 12 + 0x40 = 76.
                if (letterSeed > 26)
                {
                    letterSeed &= 0xF;
                }
                letterSeed += 0x40;
                ScanDirectoryForLicense(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, letterSeed, ref license);

                // Each drive is checked in its own try, so one unreadable drive does not stop the
                // scan of the rest. Only drives that are ready, formatted NTFS and of type Fixed
                // are searched.
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (drive.IsReady && drive.DriveFormat == @"NTFS" && drive.DriveType.ToString().ToUpper() == @"FIXED")
                        {
                            ScanDirectoryForLicense(drive.Name, fileName, letterSeed, ref license);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Searches the top level of root for a folder named by one letter followed by the fixed
        /// suffix. It tries letters in the same order that WriteLicenseToRootFolder uses, so it
        /// finds the folder that a save wrote to.
        /// </summary>
        private static void ScanDirectoryForLicense(string root, string fileName, int letterSeed, ref LicenseRecord license)
        {
            try
            {
                byte letter = (byte)letterSeed;
                // The letter is incremented before its first use and wraps from Z back to A, so
                // the 26 passes cover A to Z once each. For example, seed 76 tries M first, ends
                // at Z, then continues from A up to L.
                for (int i = 0; i < 26; i++)
                {
                    letter++;
                    if (letter > 90)
                    {
                        letter = 65;
                    }
                    // Directory.GetDirectories treats the name as a search pattern and looks only
                    // at the immediate children of root.
                    string[] folders = Directory.GetDirectories(root, Encoding.ASCII.GetString(new byte[1] { letter }) + @"@Syrovo");
                    if (folders != null && folders.Length > 0)
                    {
                        try
                        {
                            LicenseRecord candidate = new LicenseRecord();
                            string content = ReadLicenseFile(folders[0], fileName);
                            if (content != null && content.Length > 0)
                            {
                                candidate.LoadFromString(content, CipherKey, CipherIv);
                                if (license == null)
                                {
                                    license = candidate;
                                }
                                if (candidate.Timestamp > license.Timestamp)
                                {
                                    license = candidate;
                                }
                            }
                            // The scan stops at the first matching folder even if its file is
                            // empty or unreadable, so later letters are never tried.
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads from common application data, first under DefaultLicenseName and then, if
        /// includeRegistryName is set, under RegistryLicenseName. The newer record wins.
        /// </summary>
        internal static void LoadLicenseFromStorage(ref LicenseRecord license, string folder, bool includeRegistryName)
        {
            ReadLicenseFromAppData(ref license, folder, DefaultLicenseName);
            if (includeRegistryName)
            {
                ReadLicenseFromAppData(ref license, folder, RegistryLicenseName);
            }
        }

        /// <summary>
        /// The full path is the CommonApplicationData folder, the sub-folder and the file name
        /// joined by plain string concatenation. The sub-folder value must therefore carry its own
        /// leading and trailing separators.
        /// </summary>
        internal static void ReadLicenseFromAppData(ref LicenseRecord license, string folder, string fileName)
        {
            try
            {
                string subFolder = KeyedLicenseProvider.StoragePaths.CommonDataFolder;
                if (folder != null)
                {
                    subFolder = folder;
                }
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName))
                {
                    LicenseRecord candidate = new LicenseRecord();
                    // The file is decoded as UTF-16 (Encoding.Unicode) to match how SaveLicense
                    // encodes it before writing.
                    candidate.LoadFromString(Encoding.Unicode.GetString(ReadFileBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName)), CipherKey, CipherIv);
                    if (license == null)
                    {
                        license = candidate;
                    }
                    if (candidate.Timestamp > license.Timestamp)
                    {
                        license = candidate;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the encrypted record to the registry, the assembly folder, lettered folders under
        /// Documents and on fixed NTFS drives, and common application data. Each location has its
        /// own try/catch, so a failure at one location does not skip the ones after it.
        /// </summary>
        internal static void SaveLicense(ref LicenseRecord license, Type type, bool includeRegistryName, string licenseName)
        {
            string fileName = DefaultLicenseName;
            if (licenseName != null && licenseName.Length > 0)
            {
                fileName = licenseName;
            }
            // The RegistryLicenseName copy is written only when requested. It always goes under
            // the primary path, even though reading can fall back to the secondary path.
            if (includeRegistryName)
            {
                try
                {
                    string registryPath = KeyedLicenseProvider.StoragePaths.PrimaryRegistryPath;
                    string keyName = RegistryLicenseName + @".key";
                    RegistryKey root = Registry.CurrentUser;
                    // The subkey is opened read-only to test whether it exists, created if
                    // missing, and then reopened writable. Only the writable handle is used for
                    // SetValue.
                    RegistryKey key = root.OpenSubKey(registryPath + keyName, false);
                    if (key == null)
                    {
                        root = Registry.CurrentUser;
                        key = root.CreateSubKey(registryPath + keyName);
                    }
                    root = Registry.CurrentUser;
                    key = root.OpenSubKey(registryPath + keyName, true);
                    if (key != null)
                    {
                        string data = license.SaveToString(CipherKey, CipherIv);
                        key.SetValue(@"Value", data);
                        key.Close();
                    }
                }
                catch
                {
                }
            }
            try
            {
                // The copy under the license's own name is always written to the primary registry
                // path, whatever includeRegistryName says.
                string registryPath = KeyedLicenseProvider.StoragePaths.PrimaryRegistryPath;
                string keyName = fileName + @".key";
                RegistryKey root = Registry.CurrentUser;
                RegistryKey key = root.OpenSubKey(registryPath + keyName, false);
                if (key == null)
                {
                    root = Registry.CurrentUser;
                    key = root.CreateSubKey(registryPath + keyName);
                }
                root = Registry.CurrentUser;
                key = root.OpenSubKey(registryPath + keyName, true);
                if (key != null)
                {
                    string data = license.SaveToString(CipherKey, CipherIv);
                    key.SetValue(@"Value", data);
                    key.Close();
                }
            }
            catch
            {
            }
            try
            {
                // This writes beside the assembly only when its Location is a real file, the same
                // rule the loader uses.
                if (type.Assembly.Location.ToString().Length > 0 && File.Exists(type.Assembly.Location.ToString()))
                {
                    WriteLicenseFile(Path.GetDirectoryName(type.Assembly.Location.ToString()), fileName, license.SaveToString(CipherKey, CipherIv));
                }
            }
            catch
            {
            }
            try
            {
                // The letter seed is derived exactly as in LoadLicenseFromLocations, so the loader
                // searches the same lettered folders this method writes to.
                int letterSeed = Encoding.UTF8.GetBytes(fileName)[0];
                letterSeed &= 0xFF;
                if (letterSeed > 26)
                {
                    letterSeed &= 0xF;
                }
                letterSeed += 0x40;
                string data = license.SaveToString(CipherKey, CipherIv);
                // Writing needs a lettered folder that already exists. Roots that lack one are
                // skipped silently, because WriteLicenseToRootFolder does not create folders.
                WriteLicenseToRootFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, data, letterSeed);

                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (drive.IsReady && drive.DriveFormat == @"NTFS" && drive.DriveType.ToString().ToUpper() == @"FIXED")
                        {
                            WriteLicenseToRootFolder(drive.Name, fileName, data, letterSeed);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            try
            {
                // FileMode.Create truncates any existing file, so this copy is always fully
                // replaced. The text is written as UTF-16 to match the reader.
                FileStream stream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + KeyedLicenseProvider.StoragePaths.CommonDataFolder + fileName, FileMode.Create, FileAccess.ReadWrite);
                byte[] bytes = Encoding.Unicode.GetBytes(license.SaveToString(CipherKey, CipherIv));
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the letters in the same wrap-around order as ScanDirectoryForLicense and writes
        /// the data to the first matching folder.
        /// </summary>
        private static void WriteLicenseToRootFolder(string root, string fileName, string data, int letterSeed)
        {
            try
            {
                byte letter = (byte)letterSeed;
                for (int i = 0; i < 26; i++)
                {
                    letter++;
                    if (letter > 90)
                    {
                        letter = 65;
                    }
                    string[] folders = Directory.GetDirectories(root, Encoding.ASCII.GetString(new byte[1] { letter }) + @"@Syrovo");
                    if (folders != null && folders.Length > 0)
                    {
                        try
                        {
                            WriteLicenseFile(folders[0], fileName, data);
                            // The loop stops only after a successful write. A failed write moves
                            // on to the next letter, unlike the scanner, which stops at the first
                            // folder it finds whether or not the read succeeds.
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
