namespace RemoteHubAgent
{
    /// <summary>
    /// Names are lowercase to match the JSON field names of file-transfer messages.
    /// </summary>
    internal class FileRequest {
        public string requestId { get; set; }
        public string operation { get; set; }
        public string path { get; set; }
        public string name { get; set; }
        public string sha256 { get; set; }
        public string transferId { get; set; }
        public string data { get; set; }
        public string[] paths { get; set; }
        public long size { get; set; }
        public long offset { get; set; }
        public int length { get; set; }
    }
    internal class FileEntry {
        public string name { get; set; }
        public string path { get; set; }
        public bool isDirectory { get; set; }
        public long size { get; set; }
        public string modified { get; set; }
    }
    /// <summary>
    /// The reply to a FileRequest, matched to it by requestId.
    /// </summary>
    internal class FileResponse {
        public string requestId { get; set; }
        public bool ok { get; set; }
        public string error { get; set; }
        public string data { get; set; }
        public string path { get; set; }
        public string transferId { get; set; }
        public string sha256 { get; set; }
        public long offset { get; set; }
        public long size { get; set; }
        public bool eof { get; set; }
        public FileEntry[] entries { get; set; }
    }
}
