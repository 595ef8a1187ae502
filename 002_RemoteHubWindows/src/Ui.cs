using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RemoteHub.Windows {
public static class BuildInfo {
    public static readonly bool ManagedServer = false;
    public static readonly bool MicrosoftStore = false;
    public static string AboutText {
        get {
            return "Connect for Windows\n" +
                   "Version: 1.0.12\n" +
                   "Channel: Stable\n" +
                   "Language: Hebrew\n\n" +
                   "BrasaLor · Access is limited to authorized computers.";
        }
    }
}
/// <summary>
/// The viewer's texts are Hebrew and no English table exists, so T gives the Hebrew and Translate
/// and Apply leave texts as they are.
/// </summary>
public static class L {
    public static readonly FlowDirection Flow = FlowDirection.RightToLeft;
    public static string T(string hebrew, string english) { return hebrew; }
    public static string Translate(string value) { return value; }
    public static void Apply(DependencyObject root) { }
    /// <summary>
    /// Right-to-left for text that holds a Hebrew letter, else left-to-right.
    /// </summary>
    public static FlowDirection ContentFlow(string text) { return (text ?? "").Any(c => c >= '\u05D0' && c <= '\u05EA') ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
}
public static class Ui {
    public static readonly Brush Blue = Brush("#1F6FEB"), Muted = Brush("#6B7785"), Line = Brush("#DDE3EA"), Ink = Brush("#1D2733");
    public static Brush Brush(string hex) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush; }
    public static void Apply(Window window) { window.UseLayoutRounding = true; TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display); }
    public static Button Button(string text) { return new Button { Content = text, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 4, 0, 4) }; }
    public static TextBlock Text(string text, double size) { return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap }; }
    /// <summary>
    /// The brand mark's place; the art is not in the project, so it stays blank.
    /// </summary>
    public static FrameworkElement Brand(double width) { return new Border { Width = width, Height = width / 4, HorizontalAlignment = HorizontalAlignment.Left }; }
}
}
