using System;
using System.Threading;
using System.Windows.Forms;
using SelnoNex.Core;
using SelnoNex.Ui;

namespace SelnoNex
{
    internal static class Program
    {
        private const string InstanceName = "SelnoNex.BelviVan";
        private static Form1 _main;

        /// <summary>
        /// Unlock → main window → (lock → unlock → main window)… A second start only signals the
        /// running one, which brings its main window forward.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            bool first;
            using (var mutex = new Mutex(true, InstanceName + ".Instance", out first))
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show"))
            {
                if (!first)
                {
                    signal.Set();
                    return;
                }
                ThreadPool.RegisterWaitForSingleObject(signal, (state, timedOut) => ShowRunning(), null, -1, false);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var store = new VaultStore();
                while (true)
                {
                    using (var unlock = new UnlockForm(store))
                        if (unlock.ShowDialog() != DialogResult.OK) return;

                    bool relock;
                    using (var main = new Form1(store))
                    {
                        _main = main;
                        Application.Run(main);
                        _main = null;
                        relock = main.Relock;
                    }
                    store.Lock();
                    if (!relock) return;
                }
            }
        }

        private static void ShowRunning()
        {
            var main = _main;
            if (main == null || main.IsDisposed || !main.IsHandleCreated) return;
            try { main.BeginInvoke(new Action(main.BringToFrontFromSecondInstance)); }
            catch (InvalidOperationException) { }
        }
    }
}
