/*
 * Shapes of the JSON patch manifest that JavaScriptSerializer fills by matching its lower-case
 * keys to these property names. A manifest lists payload files to copy in, each with a hex
 * SHA-256, and relative paths to delete.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DornenoUpdater
{
    internal sealed class PatchManifest
    {
        /// <summary>
        /// The updater rejects the patch unless this equals dorneno-file-delta-v1, ignoring case.
        /// </summary>
        public string format { get; set; } = "";
        public int from_build { get; set; }
        public int to_build { get; set; }
        public string from_version { get; set; } = "";
        public string to_version { get; set; } = "";
        public List<PatchFile> replace { get; set; } = new List<PatchFile>();
        public List<string> delete { get; set; } = new List<string>();
    }

    internal sealed class PatchFile
    {
        public string path { get; set; } = "";
        public string sha256 { get; set; } = "";
        public long size { get; set; }
    }
}
