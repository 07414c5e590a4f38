using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.DomainModel.TroubleShoot
{
    /// <summary>
    /// The single gateway through which the model reads and writes the machine's files and
    /// registry. With <see cref="TroubleShootFolder"/> set, every path "C:\X\Y" is mapped to
    /// "&lt;TroubleShootFolder&gt;\C\X\Y" (the entry names the troubleshooting collector writes) and
    /// registry values are answered from "&lt;TroubleShootFolder&gt;\Registry.txt".
    /// </summary>
    public static class SystemAccess
    {
        /// <summary>
        /// The folder holding a copy of a user's machine state, or null to use the machine itself.
        /// </summary>
        public static string TroubleShootFolder { get; set; }

        /// <summary>
        /// The path that is really accessed for <paramref name="path"/>.
        /// </summary>
        public static string MapPath(string path)
        {
            if (TroubleShootFolder == null || path == null)
            {
                return path;
            }
            var fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(Path.GetFullPath(TroubleShootFolder), StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }
            return Path.Combine(TroubleShootFolder, fullPath.Replace(":", "").Trim('\\', '/'));
        }

        /// <summary>
        /// The full form of a folder or file name in which equal paths written differently are equal.
        /// </summary>
        public static string NormalizePathName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            var fullPath = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(fullPath);
            return fullPath.Length > root.Length ? fullPath.TrimEnd('\\', '/') : fullPath;
        }

        public static bool FileExists(string path)
        {
            return File.Exists(MapPath(path));
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(MapPath(path));
        }

        public static FileStream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            var mappedPath = MapPath(path);
            if (access != FileAccess.Read)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mappedPath));
            }
            return new FileStream(mappedPath, mode, access, share, bufferSize, options);
        }

        public static IEnumerable<string> EnumerateFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            var mappedFolder = MapPath(folder);
            foreach (var file in Directory.EnumerateFiles(mappedFolder, searchPattern, searchOption))
            {
                // Callers see the names they asked for, not the mapped ones.
                yield return Path.Combine(folder, file.Substring(mappedFolder.Length).TrimStart('\\', '/'));
            }
        }

        public static string ReadAllText(string path)
        {
            return File.ReadAllText(MapPath(path));
        }

        public static void WriteAllText(string path, string contents)
        {
            var mappedPath = MapPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(mappedPath));
            File.WriteAllText(mappedPath, contents);
        }

        public static void CopyFile(string sourcePath, string targetPath, bool overwrite)
        {
            var mappedTargetPath = MapPath(targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(mappedTargetPath));
            File.Copy(MapPath(sourcePath), mappedTargetPath, overwrite);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(MapPath(path));
        }

        /// <summary>
        /// A registry value as a string, or null where the key or value does not exist
        /// (always null on a system without a registry).
        /// </summary>
        public static string GetRegistryValue(string keyPath, string valueName)
        {
            if (TroubleShootFolder != null)
            {
                var registryFile = Path.Combine(TroubleShootFolder, "Registry.txt");
                if (!File.Exists(registryFile))
                {
                    return null;
                }
                var prefix = keyPath + "\\" + valueName + ":\t";
                foreach (var line in File.ReadAllLines(registryFile))
                {
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(prefix.Length);
                    }
                }
                return null;
            }
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return null;
            }
            return Registry.GetValue(keyPath, valueName, null)?.ToString();
        }
    }
}
