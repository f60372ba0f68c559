using System;
using System.Windows.Forms;

namespace SelnoNex.Ui
{
    /// <summary>One tab of SessionTabs; Form1 keys its sessions by Id.</summary>
    internal sealed class SessionTab
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; }
        public Control Content { get; set; }
        public bool Alive { get; set; }
    }
}
