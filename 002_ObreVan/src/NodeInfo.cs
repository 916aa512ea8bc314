/*
 * Holds display data for a node and for an account. Setting a node's DelayMs raises change
 * notifications for the light colour, light visibility and delay label that are computed from it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
namespace ObreVan;
public sealed class NodeInfo : INotifyPropertyChanged
{
    private int? _delayMs;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Name { get; init; } = ""; public string Type { get; init; } = ""; public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>
    /// Returns early when the value is unchanged. Change events name only the three derived
    /// properties, never DelayMs itself.
    /// </summary>
    public int? DelayMs { get => _delayMs; set { if (_delayMs == value) return; _delayMs = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightBrush))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightVisibility))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DelayText))); } }
    /// <summary>
    /// Null means not yet tested, so the light is hidden. Zero or negative shows a red light and
    /// the unavailable label. Positive shows a green light and, for example, 120 gives "120 ms".
    /// </summary>
    public Brush LightBrush => DelayMs is > 0 ? Brushes.MediumSeaGreen : Brushes.IndianRed; public Visibility LightVisibility => DelayMs is null ? Visibility.Hidden : Visibility.Visible; public string DelayText => DelayMs is null ? "待测速" : DelayMs <= 0 ? "不可用" : $"{DelayMs} ms";
}
public sealed class AccountInfo
{
    public string Email { get; init; } = ""; public long UsedBytes { get; init; } public long TotalBytes { get; init; } public long ExpiredAt { get; init; } public AccountOverview Overview { get; init; } = new(); public string SubscribeUrl { get; init; } = "";
}
