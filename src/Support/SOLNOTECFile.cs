using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECFile
    //
    // Files addressed by folder and name; List gives back names that the other methods take.

    public static class SOLNOTECFile
    {
        private const String cTempSuffix = ".tmp~";

        public static void EnsureDirectory(String folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Names of the files in folder that end in extension (all when it is empty); none when the
        /// folder does not exist.
        /// </summary>
        public static List<String> List(String folder, String extension)
        {
            var result = new List<String>();
            if (!Directory.Exists(folder)) return result;
            foreach (var path in Directory.GetFiles(folder))
            {
                var name = Path.GetFileName(path);
                if (name.EndsWith(cTempSuffix, StringComparison.Ordinal) || !name.EndsWith(extension, StringComparison.Ordinal)) continue;
                result.Add(name);
            }
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        public static Boolean Exists(String folder, String name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes to a temporary file first and moves it into place, so readers never see a
        /// partial file.
        /// </summary>
        public static void WriteAtomic(String folder, String name, String content)
        {
            EnsureDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path + cTempSuffix, content);
            File.Move(path + cTempSuffix, path, true);
        }

        public static void Delete(String folder, String name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
