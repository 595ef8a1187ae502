using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RemoteHubAgent;
using Xunit;

namespace RemoteHub.Tests
{
    public class FileTransferTests
    {
        readonly FileTransfer transfer = new FileTransfer();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty temporary
        /// folder.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// size is the full length of "hello world" (11 bytes); chunks of the same transferId must
        /// arrive at consecutive offsets.
        /// </summary>
        FileResponse Write(string transferId, long offset, string chunk, string sha256 = null)
        {
            return transfer.Handle(new FileRequest { requestId = "w", operation = "write", path = folder, name = "out.txt", transferId = transferId,
                offset = offset, size = 11, data = Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk)), sha256 = sha256 });
        }
        [Fact]
        public void AChunkedReadReachesEofWithTheWholeFilesHash()
        {
            byte[] content = Encoding.UTF8.GetBytes("hello world");
            string path = Path.Combine(folder, "in.txt");
            File.WriteAllBytes(path, content);
            FileResponse first = transfer.Handle(new FileRequest { requestId = "1", operation = "read", path = path, offset = 0, length = 6 });
            // Only 5 bytes remain after offset 6, so asking for 6 returns "world" with eof set,
            // and only this final chunk carries the whole file's hash.
            FileResponse last = transfer.Handle(new FileRequest { requestId = "2", operation = "read", path = path, offset = 6, length = 6 });
            Assert.Equal(new object[] { "1", true, "hello ", false, null, 11L }, new object[] { first.requestId, first.ok,
                Encoding.UTF8.GetString(Convert.FromBase64String(first.data)), first.eof, first.sha256, first.size });
            Assert.Equal(new object[] { "world", true, Hash(content), 6L }, new object[] {
                Encoding.UTF8.GetString(Convert.FromBase64String(last.data)), last.eof, last.sha256, last.offset });
        }
        [Fact]
        public void AWriteInTwoChunksLandsTheFile()
        {
            Assert.True(Write("t", 0, "hello ").ok);
            // The hash sent with the last chunk covers the whole file, not the chunk.
            FileResponse last = Write("t", 6, "world", Hash(Encoding.UTF8.GetBytes("hello world")));
            Assert.True(last.ok, last.error);
            Assert.Equal(Path.Combine(folder, "out.txt"), last.path);
            Assert.Equal("hello world", File.ReadAllText(last.path));
        }
        [Fact]
        public void AWrongOffsetOrAWrongHashFails()
        {
            Assert.True(Write("t", 0, "hello ").ok);
            // Offset 3 does not follow the 6 bytes already written, so the chunk is refused.
            Assert.False(Write("t", 3, "world").ok);
            FileResponse last = Write("t", 6, "world", new string('0', 64));
            Assert.False(last.ok);
            // A hash mismatch leaves no file at the target path, and an empty chunk at the end
            // offset does not complete the transfer afterwards.
            Assert.False(File.Exists(Path.Combine(folder, "out.txt")));
            Assert.False(Write("t", 11, "").ok);
        }
        [Fact]
        public void AMissingPathOrAnUnknownOperationFails()
        {
            string missing = Path.Combine(folder, "missing");
            foreach (string operation in new[] { "list", "read", "rename" })
            {
                // Each operation reports the failure in the response with a message rather than
                // throwing.
                FileResponse response = transfer.Handle(new FileRequest { requestId = operation, operation = operation, path = missing, length = 1 });
                Assert.False(response.ok);
                Assert.False(string.IsNullOrEmpty(response.error));
            }
        }
    }
}
