using System;
using System.Drawing;
using System.Windows.Forms;
using Connect.Updates;
using RemoteHubShared;

namespace RemoteHubAgent
{
    sealed class UpdateNoticeForm : Form
    {
        readonly VerticalStack stack = new VerticalStack { Dock = DockStyle.Top, Padding = new Padding(16) };
        public UpdateNoticeForm(AgentConnection connection, ReleaseInfo release)
        {
            Text = "Connect Agent update available";
            ClientSize = new Size(430, 240);
            Label message = stack.Add(new Label { Text = "Connect Agent " + release.version + " is available.\nInstalled: " + AgentBuildInfo.Version });
            Button install = stack.Add(new Button { Text = "Update now" });
            Button later = stack.Add(new Button { Text = "Later" });
            Controls.Add(stack);
            AgentLanguage.Apply(this);
            later.Click += delegate { Close(); };
            install.Click += async delegate
            {
                install.Enabled = later.Enabled = false;
                message.Text = "Downloading and verifying Connect Agent " + release.version + "…";
                try
                {
                    string path = await connection.Updates.DownloadAsync(release);
                    // A session may have started during the download.
                    if (connection.SessionActive) throw new InvalidOperationException("Disconnect the active session before updating.");
                    message.Text = "Starting installation…";
                    connection.Updates.RunInstaller(path, "--quiet", false);
                    Application.Exit();
                }
                catch (Exception e)
                {
                    message.Text = "The update could not be installed.\n\n" + e.Message;
                    install.Enabled = later.Enabled = true;
                }
            };
        }
    }
}
