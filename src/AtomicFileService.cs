using System;
using System.IO;

namespace Simulator
{
    /// <summary>
    /// Reads a file whole in one go, so that no reader holds it open.
    /// </summary>
    static class AtomicFileService
    {
        /// <summary>
        /// Returns the file's bytes in a MemoryStream. A file that cannot be read gives null, or
        /// throws when throwOnError is true.
        /// </summary>
        internal static Stream AtomicReadEx(string filePath, bool throwOnError)
        {
            try
            {
                return new MemoryStream(File.ReadAllBytes(filePath));
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }
    }
}
