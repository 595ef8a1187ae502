using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace RemoteHub.Windows {
/// <summary>
/// One remote session: asks the server for it, polls it while open and sends the operator's
/// quality. Decoding the video is a renderer's work and is not rebuilt here, so the window shows
/// the state with the last batch's size and frame count.
/// </summary>
public class SessionWindow : Window {
    private class Batch { public int width { get; set; } public int height { get; set; } public List<object> frames { get; set; } }
    private class PollReply { public string state { get; set; } public string data { get; set; } public List<Batch> metadata { get; set; } }
    private readonly Client client;
    private readonly Computer computer;
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBlock state = Ui.Text("", 16), stream = Ui.Text("", 13);
    private string session;
    private Task<Dictionary<string, object>> opening;
    private bool polling;
    public bool IsEnded { get; private set; }
    public SessionWindow(Client client, Computer computer) {
        this.client = client; this.computer = computer; Ui.Apply(this);
        Title = computer.name ?? L.T("מחשב", "Computer"); Width = 900; Height = 600; FlowDirection = L.Flow; Background = Ui.Brush("#10161F");
        var panel = new StackPanel { Margin = new Thickness(24) }; Content = panel;
        state.Foreground = System.Windows.Media.Brushes.White; panel.Children.Add(state);
        stream.Foreground = Ui.Line; stream.Margin = new Thickness(0, 8, 0, 16); panel.Children.Add(stream);
        var bar = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(bar);
        foreach (var profile in new[] { new[] { "fast", "מהיר" }, new[] { "balanced", "מאוזן" }, new[] { "sharp", "חד" } }) { var button = Ui.Button(profile[1]); button.Margin = new Thickness(0, 0, 8, 0); button.Click += async delegate { await Quality(profile[0]); }; bar.Children.Add(button); }
        var disconnect = Ui.Button("ניתוק"); disconnect.Click += delegate { Stop(); }; bar.Children.Add(disconnect);
        timer.Tick += async delegate { await Poll(); };
        Loaded += async delegate { await Start(); };
        Closed += delegate { Stop(); };
        L.Apply(this);
    }
    public Task ReconnectIfEnded() { return IsEnded ? Start() : Task.FromResult(0); }
    /// <summary>
    /// Waits a few seconds at most for the end's answer, so that a logout sent next comes after it.
    /// </summary>
    public void ShutdownAndStop() { Stop().Wait(TimeSpan.FromSeconds(3)); Close(); }
    private async Task Start() {
        IsEnded = false; session = null; state.Text = "מתחבר…"; stream.Text = "";
        try { opening = client.Send<Dictionary<string, object>>("/api/sessions", new { id = computer.id }); var reply = await opening; if (IsEnded) return; session = Convert.ToString(reply["session"]); state.Text = "מחובר · " + Title; timer.Start(); }
        catch (Exception e) { IsEnded = true; state.Text = e.Message; }
    }
    /// <summary>
    /// Ends the session on the server once, a session still being opened as soon as its id comes.
    /// The task finishes when the end has been answered or has failed; closing does not wait on it.
    /// </summary>
    private Task Stop() {
        timer.Stop(); if (IsEnded) return Task.FromResult(0); IsEnded = true; state.Text = "החיבור הסתיים";
        string id = session; Task<Dictionary<string, object>> pending = opening; if (id == null && pending == null) return Task.FromResult(0);
        return Task.Run(async () => await client.Send<Reply>("/api/sessions/end", new { session = id ?? Convert.ToString((await pending)["session"]) })).ContinueWith(t => t.Exception);
    }
    private async Task Poll() {
        if (polling || IsEnded || session == null) return; polling = true;
        try {
            PollReply reply = await client.Send<PollReply>("/api/sessions/poll", new { session });
            if (reply.state == "ended") { timer.Stop(); IsEnded = true; state.Text = "החיבור הסתיים"; return; }
            Batch last = reply.metadata == null ? null : reply.metadata.LastOrDefault();
            if (last != null) stream.Text = last.width + "×" + last.height + " · " + (last.frames == null ? 0 : last.frames.Count) + " פריימים · " + (reply.data ?? "").Length * 3 / 4 / 1024 + " KB";
        }
        catch (Exception e) { stream.Text = e.Message; }
        finally { polling = false; }
    }
    private async Task Quality(string profile) {
        if (IsEnded || session == null) return;
        try { await client.Send<Reply>("/api/sessions/input", new { session, quality = profile }); } catch (Exception e) { stream.Text = e.Message; }
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // F11 toggles full screen; Ctrl+Alt+Shift+Q disconnects, as the help text promises.
        if (key == Key.F11) { bool full = WindowStyle != WindowStyle.None; WindowStyle = full ? WindowStyle.None : WindowStyle.SingleBorderWindow; WindowState = full ? WindowState.Maximized : WindowState.Normal; e.Handled = true; }
        if (key == Key.Q && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) { Stop(); e.Handled = true; }
    }
}
}
