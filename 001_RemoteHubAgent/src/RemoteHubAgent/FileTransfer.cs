using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RemoteHubAgent
{
    /// <summary>
    /// Answers the file-transfer requests of a session. A write arrives in chunks that gather in a
    /// temporary file kept by transferId until size bytes are in.
    /// </summary>
    sealed class FileTransfer
    {
        readonly Dictionary<string, string> uploads = new Dictionary<string, string>();
        internal FileResponse Handle(FileRequest request)
        {
            var response = new FileResponse { requestId = request.requestId, ok = true };
            try
            {
                if (request.operation == "list") List(request, response);
                else if (request.operation == "read") Read(request, response);
                else if (request.operation == "write") Write(request, response);
                else if (request.operation == "delete") Delete(request);
                else throw new NotSupportedException("Unknown operation: " + request.operation);
            }
            catch (Exception e)
            {
                response.ok = false;
                response.error = e.Message;
            }
            return response;
        }
        static void List(FileRequest request, FileResponse response)
        {
            response.entries = new DirectoryInfo(request.path).GetFileSystemInfos().Select(x => new FileEntry
            {
                name = x.Name, path = x.FullName, isDirectory = x is DirectoryInfo,
                size = x is FileInfo ? ((FileInfo)x).Length : 0, modified = x.LastWriteTimeUtc.ToString("o")
            }).ToArray();
        }
        static void Read(FileRequest request, FileResponse response)
        {
            using (FileStream file = File.OpenRead(request.path))
            {
                file.Position = request.offset;
                byte[] buffer = new byte[Math.Max(0, Math.Min(request.length, file.Length - request.offset))];
                int read = file.Read(buffer, 0, buffer.Length);
                response.data = Convert.ToBase64String(buffer, 0, read);
                response.offset = request.offset;
                response.size = file.Length;
                response.eof = request.offset + read >= file.Length;
                if (!response.eof) return;
                file.Position = 0;
                response.sha256 = Hash(file);
            }
        }
        void Write(FileRequest request, FileResponse response)
        {
            string temporary;
            if (!uploads.TryGetValue(request.transferId, out temporary)) uploads[request.transferId] = temporary = Path.GetTempFileName();
            long have = new FileInfo(temporary).Length;
            if (request.offset != have) throw new IOException("Expected offset " + have);
            byte[] data = Convert.FromBase64String(request.data ?? "");
            using (var file = new FileStream(temporary, FileMode.Append)) file.Write(data, 0, data.Length);
            response.transferId = request.transferId;
            response.offset = have + data.Length;
            response.size = request.size;
            if (response.offset < request.size) return;
            uploads.Remove(request.transferId);
            string hash;
            using (FileStream file = File.OpenRead(temporary)) hash = Hash(file);
            if (!string.Equals(hash, request.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temporary);
                throw new InvalidDataException("SHA-256 mismatch");
            }
            response.path = Path.Combine(request.path, request.name);
            File.Copy(temporary, response.path, true);
            File.Delete(temporary);
            response.sha256 = hash;
        }
        static void Delete(FileRequest request)
        {
            foreach (string path in request.paths)
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else File.Delete(path);
            }
        }
        static string Hash(Stream stream)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
