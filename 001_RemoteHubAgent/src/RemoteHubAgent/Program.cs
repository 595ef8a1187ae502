using System;
using System.Configuration;
using System.Windows.Forms;

namespace RemoteHubAgent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            string device = ConfigurationManager.AppSettings["Device"];
            var connection = new AgentConnection(ConfigurationManager.AppSettings["Server"] ?? "http://127.0.0.1:8750",
                string.IsNullOrEmpty(device) ? Environment.MachineName : device);
            Application.Run(new AgentWindow(connection));
        }
    }
}
