using System;
using System.Windows.Forms;

namespace SelnoNex.Core
{
    /// <summary>
    /// Application-wide message filter for auto-lock: every keyboard or mouse message moves
    /// LastInputUtc. It never swallows a message.
    /// </summary>
    internal sealed class ActivityMonitor : IMessageFilter
    {
        public DateTime LastInputUtc { get; private set; } = DateTime.UtcNow;

        public void Touch() { LastInputUtc = DateTime.UtcNow; }

        public bool PreFilterMessage(ref Message m)
        {
            // WM_KEYFIRST..WM_KEYLAST (0x100..0x109) and WM_MOUSEFIRST..WM_MOUSELAST (0x200..0x20E).
            if ((m.Msg >= 0x100 && m.Msg <= 0x109) || (m.Msg >= 0x200 && m.Msg <= 0x20E)) Touch();
            return false;
        }
    }
}
