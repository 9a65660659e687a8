// Stand-in for Dropbox.Api (not served here): maps Dropbox paths onto the local folder
// DROPBOX_STUB_ROOT (default <temp>/dropbox-stub). Paths are case-insensitive, as on Dropbox.
using System;
using System.IO;
using System.Linq;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    internal sealed class LocalStore
    {
        /// <summary>The single namespace the local folder stands for.</summary>
        internal const string NamespaceId = "1";

        private readonly string _token;

        internal LocalStore(string token)
        {
            _token = token;
            var setting = Environment.GetEnvironmentVariable("DROPBOX_STUB_ROOT");
            Root = Path.GetFullPath(string.IsNullOrWhiteSpace(setting) ? Path.Combine(Path.GetTempPath(), "dropbox-stub") : setting);
        }

        internal string Root { get; }

        /// <summary>Checks the token and the path form; returns the local path (existing entries keep their casing).</summary>
        internal string Resolve(string path, string field = "path", bool rootAllowed = false)
        {
            // Any non-empty token passes here and the error is a plain DropboxException; Dropbox
            // checks the token with its server and rejects an unknown or revoked one with an
            // AuthException.
            if (string.IsNullOrEmpty(_token))
                throw new DropboxException("invalid_access_token/.");
            Directory.CreateDirectory(Root);
            if (string.IsNullOrEmpty(path) && rootAllowed)
                return Root;
            if (string.IsNullOrEmpty(path) || path[0] != '/' || path.EndsWith('/') || path.Contains("//"))
                throw new DropboxException($"{field}/malformed_path/.");
            var current = Root;
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment is "." or "..")
                    throw new DropboxException($"{field}/malformed_path/.");
                var next = Path.Combine(current, segment);
                if (!Path.Exists(next) && Directory.Exists(current))
                    next = Directory.EnumerateFileSystemEntries(current)
                        .FirstOrDefault(e => string.Equals(Path.GetFileName(e), segment, StringComparison.OrdinalIgnoreCase)) ?? next;
                current = next;
            }
            return current;
        }

        internal string DisplayPath(string local)
        {
            var relative = Path.GetRelativePath(Root, local);
            return relative == "." ? "/" : "/" + relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>Metadata of an existing entry, or null.</summary>
        internal Metadata Describe(string local)
        {
            var display = DisplayPath(local);
            if (File.Exists(local))
            {
                var info = new FileInfo(local);
                var modified = info.LastWriteTimeUtc;
                return new FileMetadata(display, (ulong)info.Length, modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond)));
            }
            return Directory.Exists(local) ? new FolderMetadata(display) : null;
        }

        internal Metadata Lookup(string path, string field)
        {
            var local = Resolve(path, field);
            return Describe(local) ?? throw new DropboxException($"{field}/not_found/.");
        }
    }
}
