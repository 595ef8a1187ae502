using System;
using System.Linq;
using System.Windows.Forms;
using RemoteHubAgent;
using RemoteHubShared;
using Xunit;

namespace RemoteHub.Tests
{
    public class AgentRulesTests
    {
        [Fact]
        public void ThreeSlowSamplesDropToFastAndFortyFastOnesReturnToTheSelection()
        {
            // The limits fall between samples: 301 already counts as slow and 139 still counts as
            // fast, so three slow samples in a row drop to "fast" and forty fast ones restore the
            // selected profile.
            var policy = new AdaptiveQualityPolicy();
            policy.Select("sharp");
            Assert.Null(policy.Report(301));
            Assert.Null(policy.Report(900));
            Assert.Equal("fast", policy.Report(400));
            for (int i = 0; i < 39; i++) Assert.Null(policy.Report(139));
            Assert.Equal("sharp", policy.Report(20));
        }
        [Fact]
        public void MiddleSamplesResetBothCountsAndAnUnknownProfileThrows()
        {
            var policy = new AdaptiveQualityPolicy();
            // No Select call here, so the profile restored at the end is the default, "balanced".
            policy.Report(400);
            policy.Report(400);
            // 300 is neither slow nor fast and clears the slow count, so three more slow samples
            // are needed after it.
            policy.Report(300);
            Assert.Null(policy.Report(400));
            Assert.Null(policy.Report(400));
            Assert.Equal("fast", policy.Report(400));
            for (int i = 0; i < 39; i++) policy.Report(100);
            // 140 is a middle sample too and clears the fast count, so a full forty fast samples
            // must follow it.
            Assert.Null(policy.Report(140));
            for (int i = 0; i < 39; i++) Assert.Null(policy.Report(100));
            Assert.Equal("balanced", policy.Report(100));
            // Only known profile names are accepted.
            Assert.Throws<ArgumentException>(() => policy.Select("ultra"));
        }
        [Fact]
        public void JobsAreDueAtOnceThenAfterTheirDelayAndResetSessionLeavesTheHeartbeat()
        {
            long now = 1000;
            var schedule = new AgentSchedule(() => now);
            // A new schedule has every job due at once, before any delay is set.
            Assert.True(schedule.CaptureDue && schedule.InputDue && schedule.MetadataDue && schedule.HeartbeatDue);
            schedule.DelayCapture(50);
            schedule.DelayInput(100);
            schedule.DelayMetadata(30000);
            schedule.DelayHeartbeat(2000);
            // Exactly 50 ms later the capture counts as due, so a job's due time is inclusive.
            now = 1050;
            Assert.True(schedule.CaptureDue);
            Assert.False(schedule.InputDue || schedule.MetadataDue || schedule.HeartbeatDue);
            // ResetSession makes input and metadata due again but leaves the heartbeat's delay as
            // it was; HeartbeatNow is the way to force a heartbeat.
            schedule.ResetSession();
            Assert.True(schedule.InputDue && schedule.MetadataDue);
            Assert.False(schedule.HeartbeatDue);
            schedule.HeartbeatNow();
            Assert.True(schedule.HeartbeatDue);
        }
        [Fact]
        public void NegativeDelaysAndOverflowThrow()
        {
            // The clock is 10 below long.MaxValue, so a delay of 11 overflows and throws instead
            // of wrapping into the past.
            var schedule = new AgentSchedule(() => long.MaxValue - 10);
            Assert.Throws<ArgumentOutOfRangeException>(() => schedule.DelayCapture(-1));
            Assert.Throws<OverflowException>(() => schedule.DelayHeartbeat(11));
        }
        [Fact]
        public void AboutTextNamesTheBundledAgentOnlyInTheInstallerVariant()
        {
            // Only the installer text carries an "Includes" line, after a blank line, naming the
            // bundled agent version.
            string agent = AgentBuildInfo.AboutText(false), installer = AgentBuildInfo.AboutText(true);
            Assert.StartsWith("Connect Agent\nVersion: 0.24.15-preview.1\nBuild: 0.24.15.1\n", agent);
            Assert.DoesNotContain("Includes", agent);
            Assert.StartsWith("Connect Agent Installer\nVersion: 0.24.15-preview.1\n", installer);
            Assert.Contains("\n\nIncludes Connect Agent 0.24.15-preview.1.\nBrasaLor", installer);
        }
        [Fact]
        public void LanguageCallsKeepTheEnglishWhileHebrewIsOff()
        {
            Assert.Equal("Stopped", AgentLanguage.T("Stopped", "נעצר"));
            Assert.Equal("Connecting to http://a", AgentLanguage.Translate("Connecting to http://a"));
            var panel = new Panel();
            var label = new Label { Text = "Session ended" };
            panel.Controls.Add(label);
            AgentLanguage.Apply(panel);
            Assert.Equal("Session ended", label.Text);
            Assert.Equal(RightToLeft.No, label.RightToLeft);
        }
    }
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other, so only one of
    /// these window tests runs at a time.
    /// </summary>
    [Collection("WinForms")]
    public class AgentWindowTests
    {
        [Fact]
        public void StacksRowsWithGapSkipsHiddenOnesAndFollowsItsContent()
        {
            using (var form = new Form())
            {
                var stack = new VerticalStack { Width = 300 };
                form.Controls.Add(stack);
                form.Show();
                // The hidden label takes no space: the button sits one Gap below the first label.
                Label first = stack.Add(new Label { Text = "first" });
                stack.Add(new Label { Text = "hidden", Visible = false });
                Button button = stack.Add(new Button { Text = "Go" });
                VerticalStack nested = stack.Add(new VerticalStack());
                Label inner = nested.Add(new Label { Text = "inner" });
                stack.PerformLayout();
                Assert.Equal(first.Bottom + stack.Gap, button.Top);
                Assert.Equal(button.Bottom + stack.Gap, nested.Top);
                // A nested stack takes its parent's width, and its height follows its own content.
                Assert.Equal(300, nested.Width);
                Assert.Equal(inner.Bottom, nested.Height);
                int height = stack.Height;
                // Growing the inner label has to resize the nested stack and then the outer one,
                // whose height ends at its last row with no trailing gap.
                inner.Text = "one\ntwo\nthree";
                Assert.Equal(inner.Bottom, nested.Height);
                Assert.True(stack.Height > height);
                Assert.Equal(nested.Bottom, stack.Height);
            }
        }
        [Fact]
        public void TheWindowOpensWithStatusServerButtonAndAboutThenShowsItIsConnecting()
        {
            // Nothing is expected to answer on port 1, so the window stays in its connecting
            // state.
            using (var window = new AgentWindow(new AgentConnection("http://127.0.0.1:1", "window")))
            {
                window.Show();
                Control[] rows = window.Controls.OfType<VerticalStack>().Single().Controls.Cast<Control>().ToArray();
                Assert.Equal(new[] { "Starting…", "Server: http://127.0.0.1:1", "Reject / Disconnect", AgentBuildInfo.AboutText(false) },
                    rows.Select(x => x.Text));
                // Reject / Disconnect stays disabled until there is a session to end.
                Assert.False(rows[2].Enabled);
                Assert.True(rows[3].Top > rows[2].Bottom);
                // The status changes on the UI thread, so DoEvents pumps messages while waiting.
                TestServer.Until(() => rows[0].Text == "Connecting to http://127.0.0.1:1", Application.DoEvents);
                window.Close();
            }
        }
    }
}
