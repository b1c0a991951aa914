using System.IO;
using System.Linq;

namespace NORDALIN
{
    /// <summary>
    /// Small helpers shared by the ECM calls.
    /// </summary>
    public static class MiscHelper
    {
        /// <summary>
        /// Replaces each character that can't stand in a file name with '_'.
        /// </summary>
        /// <param name="fileName">File name, without a folder</param>
        /// <returns>The file name with only valid characters</returns>
        public static string MakeSafeFileName(string fileName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
