/*
 * Hosts every test on one background STA thread that runs a WinForms message loop, with a hidden
 * form whose handle receives Invoke calls and a default workbench installed before the loop
 * starts. On first use, setup redirects Console to a synchronized in-memory writer, copies the
 * Sample folder to a unique temp path and loads that copy into RunEngine. Run marshals test bodies
 * onto that thread and rethrows their exceptions on the caller, and WaitFor pumps messages from
 * inside such a body. The assembly attribute runs tests one at a time because they share the
 * thread, the engine and the project copy.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenrolor.Gui.Common;
using Zenrolor.Gui.Workbench;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenrolor.Gui.Common.Tests
{
    /// <summary>
    /// 测试宿主：一个界面线程（工作台和画面都在其上），示例工程的临时副本，以及控制台日志
    /// </summary>
    public static class Ui
    {
        private static readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Console writes may come from any thread; Log locks this wrapper while it reads.
        /// </summary>
        private static readonly TextWriter _out = TextWriter.Synchronized(_log);
        private static Form _host;

        private static readonly string _projectPath = Path.Combine(Path.GetTempPath(), "zenrolor-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// 示例工程的临时副本
        /// </summary>
        public static string ProjectPath
        {
            get { Start(); return _projectPath; }
        }

        /// <summary>
        /// 首次调用时启动界面线程并加载工程（不放在静态构造函数中，否则界面线程访问静态字段会死锁）
        /// </summary>
        private static void Start()
        {
            if (_host != null) return;
            Console.SetOut(_out);
            Directory.CreateDirectory(_projectPath);
            PublicConfig.Instance.CopyFilesDirs(Path.Combine(Application.StartupPath, "Sample"), _projectPath);
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(() =>
            {
                _host = new Form();
                // Reading Handle creates the window that Invoke needs; calls queued before the
                // loop starts run once Application.Run begins pumping.
                IntPtr handle = _host.Handle;
                WorkbenchSingleton.Workbench = new DefaultWorkbench();
                ready.Set();
                Application.Run();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            Init();
        }

        public static void Init()
        {
            Run(() => Assert.True(RunEngine.Instance.Init(_projectPath, false, true)));
        }

        /// <summary>
        /// 在界面线程上执行，异常带回调用方
        /// </summary>
        public static void Run(Action action)
        {
            Start();
            ExceptionDispatchInfo error = null;
            _host.Invoke((MethodInvoker)(() =>
            {
                try { action(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            }));
            // ExceptionDispatchInfo rethrows the failure on the calling thread with its original
            // stack trace.
            if (error != null) error.Throw();
        }

        /// <summary>
        /// 在界面线程上处理消息，直到条件成立或超时
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            // Intended for the UI thread, where DoEvents lets queued updates and timers run; it
            // gives up after ten seconds and returns a final check of the condition.
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        public static string Log
        {
            get { lock (_out) { return _log.ToString(); } }
        }

        public static TreeNode Node(string name)
        {
            return Zenrolor.Basic.TreeViewHelper.GetFirstNodeByNodeName(RunEngine.Instance.Tree, name);
        }

        public static Control Find(Control parent, string name)
        {
            // Searches all descendants; an unknown name throws IndexOutOfRangeException.
            return parent.Controls.Find(name, true)[0];
        }
    }
}
