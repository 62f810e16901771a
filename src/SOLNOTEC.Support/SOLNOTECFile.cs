/*
 * Wraps file-system work under a fixed ThirdParty directory and logs each call through the static
 * onConsole. Writes go to a .tmp file that is then moved or replaced into place, and List hides
 * those .tmp files. A flag is represented by whether its file exists.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFile
    {
        public const string getSOLNOTECDirectory = @"/user/Data/ThirdParty/SOLNOTEC/";
        public const string getSOLNOTECLogger = @"/user/Data/ThirdParty/SOLNOTEC/logs/";
        public const string tempExtension = @".tmp";

        public static Action<string> onConsole;

        /// <summary>
        /// Returns early when the base directory exists; otherwise it creates the parent first,
        /// then the base.
        /// </summary>
        public static void checkDirectory()
        {
            onConsole?.Invoke(@"SOLNOTECFile.checkDirectory()");
            DirectoryInfo SOLNOTECInfo = new DirectoryInfo(getSOLNOTECDirectory);
            if (SOLNOTECInfo.Exists) return;
            DirectoryInfo ThirdPartyInfo = new DirectoryInfo(@"/user/Data/ThirdParty");
            if (!ThirdPartyInfo.Exists) ThirdPartyInfo.Create();
            if (!SOLNOTECInfo.Exists) SOLNOTECInfo.Create();
        }

        public static void EnsureDirectory(string directory)
        {
            onConsole?.Invoke(@"SOLNOTECFile.EnsureDirectory(directory = " + directory);
            checkDirectory();
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Contents are written to fileName.tmp first, and the final name is only swapped in after
        /// that write completes.
        /// </summary>
        public static void WriteAtomic(string directory, string fileName, string contents)
        {
            onConsole?.Invoke(@"SOLNOTECFile.WriteAtomic(directory = " + directory + fileName);
            EnsureDirectory(directory);
            string temp = Path.Combine(directory, fileName + tempExtension);
            string final = Path.Combine(directory, fileName);
            File.WriteAllText(temp, contents);
            if (File.Exists(final))
            {
                // If the target vanishes between the Exists check and Replace, the
                // FileNotFoundException falls back to a plain Move.
                try { File.Replace(temp, final, null); }
                catch (FileNotFoundException) { File.Move(temp, final); }
            }
            else File.Move(temp, final);
        }

        public static void Delete(string directory, string fileName)
        {
            onConsole?.Invoke(@"SOLNOTECFile.Delete(directory = " + directory + fileName);
            string path = Path.Combine(directory, fileName);
            if (File.Exists(path)) File.Delete(path);
        }

        public static bool Exists(string directory, string fileName)
        {
            onConsole?.Invoke(@"SOLNOTECFile.Exists(directory = " + directory + fileName);
            return File.Exists(Path.Combine(directory, fileName));
        }

        /// <summary>
        /// A flag is on when its file exists. An existing flag file keeps its original timestamp
        /// because it is not rewritten, and clearing a missing flag does nothing.
        /// </summary>
        public static void SetFlag(string directory, string fileName, bool on)
        {
            onConsole?.Invoke($@"SOLNOTECFile.SetFlag(directory = {directory}, filename = {fileName}, on = {on})");
            if (on)
            {
                if (!Exists(directory, fileName))
                    WriteAtomic(directory, fileName, $@"id={DateTime.Now}");
            }
            else Delete(directory, fileName);
        }

        /// <summary>
        /// A missing directory yields an empty array. Leftover .tmp files are dropped, and names
        /// come back without paths in ordinal order.
        /// </summary>
        public static string[] List(string directory, string filter = @"*")
        {
            onConsole?.Invoke(@"SOLNOTECFile.List(directory = " + directory + filter);
            if (!Directory.Exists(directory)) return new string[] { };
            string[] tempFileResults = Directory.GetFiles(directory, filter);
            int count = 0;
            string[] results = new string[tempFileResults.Length];
            foreach (string s in tempFileResults)
            {
                if (!s.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase))
                    results[count++] = Path.GetFileName(s);
            }
            // Trims the unused slots left by the skipped .tmp names.
            Array.Resize(ref results, count);
            Array.Sort(results, System.StringComparer.Ordinal);
            return results;
        }
    }
}
