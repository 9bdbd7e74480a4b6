using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Nova.Services
{
    /// <summary>
    /// A build that the updater has found on the server.
    /// </summary>
    public sealed record UpdateRelease(
        string File, string Url, Version Version,
        DateTimeOffset Published, long Stamp, long Size, string Sha256, string Notes)
    {
        /// <summary>Released build, readable by a human.</summary>
        public string Label =>
            Version > Updater.Current ? $"Version {Version}" : $"Version {Version} (new build)";
    }
}
