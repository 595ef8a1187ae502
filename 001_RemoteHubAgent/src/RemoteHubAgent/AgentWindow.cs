using System.Drawing;
using System.Windows.Forms;
using Connect.Updates;
using RemoteHubShared;

namespace RemoteHubAgent
{
    sealed class AgentWindow : Form
    {
        readonly VerticalStack stack = new VerticalStack { Dock = DockStyle.Top, Padding = new Padding(16) };
        readonly Label status;
        readonly Button disconnect;
        readonly AgentConnection connection;
        UpdateNoticeForm notice;
        public AgentWindow(AgentConnection connection)
        {
            this.connection = connection;
            Text = "Connect Agent";
            ClientSize = new Size(460, 380);
            status = stack.Add(new Label { Text = AgentLanguage.Translate("Starting…") });
            stack.Add(new Label { Text = AgentLanguage.Translate("Server: ") + connection.Server });
            disconnect = stack.Add(new Button { Text = "Reject / Disconnect", Enabled = false });
            stack.Add(new Label { Text = AgentBuildInfo.AboutText(false) });
            Controls.Add(stack);
            AgentLanguage.Apply(this);
            disconnect.Click += delegate { connection.Disconnect(); };
            // The connection runs on its own thread; its reports are handed to the UI thread.
            connection.Changed += (text, active) => BeginInvoke((MethodInvoker)delegate { ShowStatus(text, active); });
            connection.UpdateAvailable += release => BeginInvoke((MethodInvoker)delegate { ShowNotice(release); });
            Shown += delegate { connection.Start(); };
            FormClosed += delegate { connection.Dispose(); };
        }
        void ShowStatus(string text, bool active)
        {
            status.Text = AgentLanguage.Translate(text);
            disconnect.Enabled = active;
        }
        void ShowNotice(ReleaseInfo release)
        {
            if (notice != null) return;
            notice = new UpdateNoticeForm(connection, release);
            notice.FormClosed += delegate { notice = null; };
            notice.Show(this);
        }
    }
}
