using System.Windows.Forms;

namespace RemoteHubAgent
{
    sealed class UpdateNoticeForm : Form
    {
        public UpdateNoticeForm()
        {
        }
    }
}
