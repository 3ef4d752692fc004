using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace ZALVAVIA.Automator.Globals
{
    /// <summary>
    /// Zip, tar and gzip archives, created and extracted with SharpZipLib.
    /// </summary>
    public static class ZipUnzip
    {
        /// <summary>
        /// Zips the files of a folder whose full paths match filterRegex into zipFile, with a
        /// password when one is given. The zip file itself is never packed.
        /// </summary>
        public static void ZipFiles(string directory, string zipFile, string password, string filterRegex, bool recurse = true)
        {
            Regex filter = new Regex(string.IsNullOrEmpty(filterRegex) ? ".*" : filterRegex);
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string zipFullName = Path.GetFullPath(zipFile);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFile)))
            {
                if (!string.IsNullOrEmpty(password))
                    zip.Password = password;
                foreach (string file in Directory.GetFiles(root, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    if (file == zipFullName || !filter.IsMatch(file))
                        continue;
                    zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(file.Substring(root.Length))) { DateTime = File.GetLastWriteTime(file) });
                    using (FileStream fs = File.OpenRead(file))
                        fs.CopyTo(zip);
                    zip.CloseEntry();
                }
            }
        }

        /// <summary>
        /// Extracts a zip stream into targetDir; existing files are replaced only when overwrite
        /// is set, and flatten puts every file straight into targetDir.
        /// </summary>
        public static void UnZipStream(Stream zipStream, string targetDir, string password, bool overwrite, bool flatten)
        {
            ZipFile zip = new ZipFile(zipStream, true);
            if (!string.IsNullOrEmpty(password))
                zip.Password = password;
            foreach (ZipEntry entry in zip)
            {
                string target = Path.Combine(targetDir, flatten ? Path.GetFileName(entry.Name) : entry.Name);
                if (entry.IsDirectory)
                {
                    if (!flatten) Directory.CreateDirectory(target);
                    continue;
                }
                if (File.Exists(target) && !overwrite)
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = zip.GetInputStream(entry))
                using (FileStream output = File.Create(target))
                    input.CopyTo(output);
            }
        }

        public static void ExtractTGZ(string file, string targetDir)
        {
            using (Stream gz = new GZipInputStream(File.OpenRead(file)))
                ExtractTar(gz, targetDir);
        }

        public static void ExtractTar(string file, string targetDir)
        {
            using (Stream tar = File.OpenRead(file))
                ExtractTar(tar, targetDir);
        }

        private static void ExtractTar(Stream tar, string targetDir)
        {
            using (TarArchive archive = TarArchive.CreateInputTarArchive(tar, Encoding.UTF8))
                archive.ExtractContents(targetDir);
        }

        /// <summary>
        /// Unpacks a gzip file into targetDir, under its name without the .gz/.gzip ending.
        /// </summary>
        public static void ExtractGZipArchive(string file, string targetDir)
        {
            string name = Path.GetFileName(file);
            name = name.Substring(0, name.LastIndexOf('.'));
            Directory.CreateDirectory(targetDir);
            using (Stream gz = new GZipInputStream(File.OpenRead(file)))
            using (FileStream output = File.Create(Path.Combine(targetDir, name)))
                gz.CopyTo(output);
        }

        /// <summary>
        /// Packs the files of a folder whose full paths match filterRegex into a tar.gz archive.
        /// </summary>
        public static void CreateTarGZ(string archiveName, string directory, string filterRegex)
        {
            Regex filter = new Regex(string.IsNullOrEmpty(filterRegex) ? ".*" : filterRegex);
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string archiveFullName = Path.GetFullPath(archiveName);
            using (Stream gz = new GZipOutputStream(File.Create(archiveName)))
            using (TarArchive archive = TarArchive.CreateOutputTarArchive(gz, Encoding.UTF8))
            {
                archive.RootPath = root.TrimEnd(Path.DirectorySeparatorChar).Replace('\\', '/');
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    if (file == archiveFullName || !filter.IsMatch(file))
                        continue;
                    TarEntry entry = TarEntry.CreateEntryFromFile(file);
                    entry.Name = file.Substring(root.Length).Replace('\\', '/');
                    archive.WriteEntry(entry, false);
                }
            }
        }
    }
}
