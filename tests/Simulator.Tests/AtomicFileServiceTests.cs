/*
 * Checks that AtomicReadEx leaves the file free while its stream is in use, and that a missing
 * file gives null.
 */
using System.IO;
using Xunit;

namespace Simulator.Tests
{
    public class AtomicFileServiceTests
    {
        [Fact]
        public void AtomicReadExHoldsNoFileOpenAndGivesNullForAnUnreadableFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<Simulator><BootMode>Related</BootMode></Simulator>");
                using (Stream stream = AtomicFileService.AtomicReadEx(path, false))
                {
                    // The overwrite succeeds while the stream is open, yet the stream still reads
                    // the first text.
                    File.WriteAllText(path, "new");
                    Assert.Equal("<Simulator><BootMode>Related</BootMode></Simulator>", new StreamReader(stream).ReadToEnd());
                }
                File.Delete(path);
                Assert.Null(AtomicFileService.AtomicReadEx(path, false));
            }
            finally
            {
                // File.Delete does not throw on a missing file, so this is harmless after the
                // delete above.
                File.Delete(path);
            }
        }
    }
}
