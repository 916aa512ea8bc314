namespace DornenoUpdater
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DornenoUpdater.ProxyGuardSnapshot))]
    internal partial class ProxyGuardJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
