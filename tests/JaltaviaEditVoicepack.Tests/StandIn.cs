using System;
using System.IO;

namespace Jaltavia.EditVoicepack.Tests
{
    /// <summary>
    /// The stand-in installation stubs/FlightSimulator, found by walking up from the test
    /// assembly's folder.
    /// </summary>
    internal static class StandIn
    {
        public static string Folder
        {
            get
            {
                var root = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "FlightSimulator")))
                {
                    root = root.Parent;
                }
                return Path.Combine(root.FullName, "stubs", "FlightSimulator");
            }
        }

        public static string Voicepack => Path.Combine(Folder, "voicepack.gvp");

        /// <summary>
        /// Copies the stand-in installation into <paramref name="target"/> and returns it.
        /// </summary>
        public static string CopyTo(string target)
        {
            var standIn = Folder;
            foreach (var file in Directory.GetFiles(standIn, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(standIn, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }
    }
}
