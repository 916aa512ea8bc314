using System.Text.Json.Serialization;

namespace DornenoUpdater;

/// <summary>
/// Reads patch-manifest.json with the snake_case keys that PatchSupport.cs documents, so
/// "format", "replace" (with "path" and "sha256") and "delete" map onto these members.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(PatchManifest))]
internal partial class PatchJsonContext : JsonSerializerContext
{
}

internal sealed class PatchManifest
{
    public string Format { get; set; } = "";
    public List<PatchFile> Replace { get; set; } = new();
    public List<string> Delete { get; set; } = new();
}

internal sealed class PatchFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
