using Avalonia.Controls;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Per-process DNS window, opened with a DnsIntelligenceViewModel as its DataContext. Its markup
/// is not written yet.
/// </summary>
public partial class DnsIntelligenceWindow : Window
{
}
