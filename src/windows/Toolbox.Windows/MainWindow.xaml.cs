using System;
using System.Windows;
namespace Cynofen.Toolbox;

public sealed partial class MainWindow:Window{
 private sealed partial record ToolInput;
 private sealed record ClipboardEntry(string Text,DateTimeOffset Captured,bool Pinned);
 private sealed record AwakeDuration(string Label,int? Minutes);
}
