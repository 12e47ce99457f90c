/*
 * Exercises the shared RunEngine singleton end to end: loading a project, building and caching
 * screens from layout files, device readings flowing through tag formulas into control properties,
 * load actions, and login-protected screens and buttons. Each test runs its body on the single UI
 * thread through Ui.Run. The engine keeps open screens between tests, so most tests close them in
 * a finally block and the next test starts with an empty cache. Private engine members are reached
 * by reflection through CallPrivate. Some tests add layout files and tree nodes to the temporary
 * project copy, and the auto screen stays in the tree for later tests once added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenrolor.Basic;
using Zenrolor.Equips;
using Zenrolor.Gui.Workbench;

namespace Zenrolor.Gui.Common.Tests
{
    public class RunEngineTests
    {
        /// <summary>
        /// Every test uses this one instance, so state left by one test (the loaded tree, open
        /// forms, the logged-in user) is seen by the next; the assembly attribute in Ui runs tests
        /// one at a time.
        /// </summary>
        private static readonly RunEngine Engine = RunEngine.Instance;

        /// <summary>
        /// Looks up a non-public instance method by name and invokes it on Engine; an unknown name
        /// gives a null method and a NullReferenceException, and exceptions thrown inside the
        /// method arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object CallPrivate(string name, params object[] args)
        {
            return typeof(RunEngine).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Engine, args);
        }

        /// <summary>
        /// Opens the named tree node outside the main workbench and returns the cached form; a null
        /// result means the build failed and nothing was cached.
        /// </summary>
        private static FrmRunTemplate Show(string name)
        {
            Engine.Simulation(Ui.Node(name), FormShowType.UnEmbedMainWorkbench);
            return Engine.getActiveFrmByName(name);
        }

        #region 工程加载

        [Fact]
        public void InitNeedsExactlyOneProjectFile()
        {
            // A fresh empty folder, so the first Init finds no project file at all.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                Ui.Run(() =>
                {
                    Assert.False(Engine.Init(folder, false, true));
                    Assert.Equal("-99", UserInfo.Instance.UserID);
                    // Two project files make the choice ambiguous, which must fail as well.
                    File.WriteAllText(Path.Combine(folder, "a.mprj"), "<Node Name=\"root\" Tag=\"A\" />");
                    File.WriteAllText(Path.Combine(folder, "b.mprj"), "<Node Name=\"root\" Tag=\"B\" />");
                    Assert.False(Engine.Init(folder, false, true));
                });
            }
            finally
            {
                // Reloads the sample project whether or not the asserts passed, so later tests see
                // the sample tree again; the assertion after it checks that the reload happened.
                Ui.Init();
            }
            Assert.Equal("Sample", Engine.Tree.Nodes[0].Tag);
        }

        #endregion

        #region 画面

        [Fact]
        public void ScreensAreBuiltFromLayoutsAndCachedUntilClosed()
        {
            Ui.Run(() =>
            {
                try
                {
                    FrmRunTemplate main = Show("Main");
                    Assert.Equal("主画面", main.Text);
                    Assert.Equal("panel1", Ui.Find(main, "button1").Parent.Name);
                    // A second Show returns the same instance from the cache.
                    Assert.Same(main, Show("Main"));
                    // Closing removes the form from the cache, so the next Show builds a new one.
                    main.Close();
                    Assert.Null(Engine.getActiveFrmByName("Main"));
                    Assert.NotSame(main, Show("Main"));

                    Panel panel = new Panel();
                    // Run with a host panel puts the form inside it as a child control instead of
                    // a top-level window.
                    Engine.Run("Second", panel);
                    FrmRunTemplate second = Engine.getActiveFrmByName("Second");
                    Assert.Same(panel, second.Parent);
                    Assert.False(second.TopLevel);
                    Assert.Equal("P1", Ui.Find(second, "label1").Tag);
                    Engine.CloseAllForms();

                    // Embedding in the workbench parents the form to it and registers it in
                    // ViewContentDic under the screen name.
                    Engine.Simulation(Ui.Node("Second"), FormShowType.EmbedMainWorkbench);
                    Assert.Same(WorkbenchSingleton.Workbench, Engine.getActiveFrmByName("Second").Parent);
                    Assert.Same(Engine.getActiveFrmByName("Second"), WorkbenchSingleton.Workbench.ViewContentDic["Second"]);
                }
                finally
                {
                    Engine.CloseAllForms();
                }
            });
        }

        /// <summary>
        /// 先声明 Value 后声明 Maximum 的控件：按布局顺序设置可行，按反射顺序拷贝时 Value 超出默认上限
        /// </summary>
        public class Gauge : Control
        {
            /// <summary>
            /// Default of 100: setting Value to 150 first throws, while setting Maximum to 200
            /// first lets 150 through.
            /// </summary>
            private int _maximum = 100;
            private int _value;

            public int Value
            {
                get { return _value; }
                set { if (value > _maximum) throw new ArgumentOutOfRangeException("Value"); _value = value; }
            }

            public int Maximum
            {
                get { return _maximum; }
                set { _maximum = value; }
            }
        }

        [Fact]
        public void AFailedBuildIsNotCachedAndItsHostIsDisposed()
        {
            // Reading ProjectPath starts the UI thread first, so the layout lands in the loaded
            // project's Form folder; the layout lists Maximum 200 before Value 150.
            File.WriteAllText(Path.Combine(Ui.ProjectPath, "Form", "gauge.xml"),
                "<Object type=\"Zenrolor.Gui.Common.FrmRunTemplate\" name=\"gauge\"><Property name=\"Name\">gauge</Property>" +
                "<Object type=\"" + typeof(Gauge).FullName + "\" name=\"gauge1\"><Property name=\"Maximum\">200</Property>" +
                "<Property name=\"Value\">150</Property></Object></Object>");
            Ui.Run(() =>
            {
                // The layout is reachable only through a tree node under nodeForm; the node is
                // removed in finally so other tests do not meet the broken screen.
                TreeNode node = new TreeNode("gauge") { Name = "gauge" };
                Ui.Node("nodeForm").Nodes.Add(node);
                try
                {
                    Assert.Null(Show("gauge"));
                    // The test expects the designer host's component at index 1, created during
                    // the failed build, to have been disposed.
                    var host = global::Zenrolor.Core.Service.ZenrolorServiceManager.Instance.HostSurfaceManager.basicHostLoader.mComponents;
                    Assert.True(((Control)host[1]).IsDisposed);
                    // A second attempt also returns null, showing that the failure left no
                    // half-built form in the cache.
                    Assert.Null(Show("gauge"));
                }
                finally
                {
                    node.Remove();
                }
            });
        }

        #endregion

        #region 设备读数与公式

        [Fact]
        public void ReadingsAndFormulasReachTheMappedProperties()
        {
            string device = Path.Combine(Ui.ProjectPath, "Device.xml");
            // Kept so that Device.xml can be restored in finally; other tests depend on its
            // original readings.
            string original = File.ReadAllText(device);
            Ui.Run(() =>
            {
                try
                {
                    FrmRunTemplate main = Show("Main");
                    Label label = (Label)Ui.Find(main, "label1");
                    ProgressBar bar = (ProgressBar)Ui.Find(main, "progressBar1");
                    // Readings arrive asynchronously, so WaitFor pumps messages for up to ten
                    // seconds; with the file's 25.5 the label shows that value and the progress
                    // bar gets 55 through its formula.
                    Assert.True(Ui.WaitFor(() => label.Text == "25.5" && bar.Value == 55));
                    // Editing the file while the screen is open must be picked up: with 30 the
                    // label shows 30 and the bar 64.
                    File.WriteAllText(device, original.Replace("25.5", "30"));
                    Assert.True(Ui.WaitFor(() => label.Text == "30" && bar.Value == 64));
                }
                finally
                {
                    File.WriteAllText(device, original);
                    Engine.CloseAllForms();
                }
            });
        }

        [Fact]
        public void UnknownVariablesCountAsZeroAndBadFormulasChangeNothing()
        {
            Ui.Run(() =>
            {
                // A bare form created outside the engine; each label's Tag is the formula
                // evaluated against e.Data.
                FrmRunTemplate form = new FrmRunTemplate();
                Label known = new Label { Tag = "K1" };
                Label unknown = new Label { Tag = "NOSUCHKEY+7" };
                Label broken = new Label { Tag = "(1+", Text = "keep" };
                form.Controls.AddRange(new Control[] { known, unknown, broken });
                ReadEventArgs e = new ReadEventArgs { Data = new Dictionary<string, object> { { "K1", 12 } } };
                // K1 maps to 12, so that label reads 12; NOSUCHKEY is not in the data and counts
                // as 0, so 0+7 gives 7; the unbalanced (1+ cannot be evaluated, so that label
                // keeps its text.
                CallPrivate("ProcessReadData", form, e);
                Assert.Equal("12", known.Text);
                Assert.Equal("7", unknown.Text);
                Assert.Equal("keep", broken.Text);
                form.Dispose();
            });
        }

        [Fact]
        public void ChangeTypeConvertsEnumsAndNullables()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture makes "2.5" parse with a dot as the decimal separator whatever the
            // machine's settings; the original culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(DockStyle.Right, CallPrivate("ChangeType", "Right", typeof(DockStyle)));
                // 5.0 becomes DockStyle.Fill, whose underlying value is 5, so numeric input is
                // mapped onto the enum's integral values.
                Assert.Equal(DockStyle.Fill, CallPrivate("ChangeType", 5.0, typeof(DockStyle)));
                // For a nullable target the value is converted to the underlying type, and null
                // stays null.
                Assert.Equal(2.5, CallPrivate("ChangeType", "2.5", typeof(double?)));
                Assert.Null(CallPrivate("ChangeType", null, typeof(int?)));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        #endregion

        #region 事件与登录

        /// <summary>
        /// 受保护的画面 auto：写入布局并挂到工程树的 nodeForm 下
        /// </summary>
        private static void AddAutoScreen()
        {
            // Once added, the node stays in the tree for the rest of the run, so later calls skip
            // rewriting the layout.
            if (Ui.Node("auto") != null) return;
            // The layout sets MCPurview and a single load action whose GUID the load test uses to
            // check ordering.
            File.WriteAllText(Path.Combine(Ui.ProjectPath, "Form", "auto.xml"),
                "<Object type=\"Zenrolor.Gui.Common.FrmRunTemplate\" name=\"auto\"><Property name=\"Name\">auto</Property>" +
                "<Property name=\"MCPurview\">True</Property><Property name=\"LoadActionList\">" +
                "<Item GUID=\"C3000000000000000000000000000001\" Name=\"自动\" Remark=\"\" /></Property></Object>");
            Ui.Node("nodeForm").Nodes.Add(new TreeNode("auto") { Name = "auto" });
        }

        private static string LogAfter(int mark)
        {
            // The mark is a log length taken before a step; the log only grows, so the substring
            // holds exactly what was written after it.
            return Ui.Log.Substring(mark);
        }

        [Fact]
        public void LoadRunsActionsInOrderAndProtectedScreensGetThePermissionAction()
        {
            Ui.Run(() =>
            {
                try
                {
                    AddAutoScreen();
                    // Only output after this mark is searched, so entries written by earlier tests
                    // cannot satisfy the checks.
                    int mark = Ui.Log.Length;
                    Show("Main");
                    // Load actions run asynchronously; waiting for the second GUID and then
                    // comparing positions shows that the first action ran before it.
                    Assert.True(Ui.WaitFor(() => LogAfter(mark).Contains("A1000000000000000000000000000002")));
                    string log = LogAfter(mark);
                    Assert.True(log.IndexOf("A1000000000000000000000000000001") < log.IndexOf("A1000000000000000000000000000002"));
                    // Main is not protected, so the permission action's GUID must not appear.
                    Assert.DoesNotContain("EE88F12802884A19B5D9BE2310E2B605", log);

                    mark = Ui.Log.Length;
                    Show("auto");
                    Assert.True(Ui.WaitFor(() => LogAfter(mark).Contains("EE88F12802884A19B5D9BE2310E2B605")));
                    log = LogAfter(mark);
                    // On the protected screen the permission action runs after the screen's own
                    // load action.
                    Assert.True(log.IndexOf("C3000000000000000000000000000001") < log.IndexOf("EE88F12802884A19B5D9BE2310E2B605"));
                    FrmRunTemplate auto = Engine.getActiveFrmByName("auto");
                    // Raising Activated must not add the permission action again; exactly one
                    // entry is expected in LoadActionList.
                    new MCEventHandler().ExecuteAction(auto, EventArgs.Empty, "Activated");
                    Assert.Single(auto.LoadActionList, a => a.GUID == "EE88F12802884A19B5D9BE2310E2B605");
                }
                finally
                {
                    Engine.CloseAllForms();
                }
            });
        }

        [Fact]
        public void ProtectedButtonRunsItsActionsOnlyAfterAGoodLogin()
        {
            const string action = "B2000000000000000000000000000001";
            Ui.Run(() =>
            {
                try
                {
                    Button button = (Button)Ui.Find(Show("Main"), "button1");
                    List<string> messages = new List<string>();
                    List<Form> dialogs = new List<Form>();
                    Queue<Action<Form>> steps = new Queue<Action<Form>>();
                    // The login dialog is modal and blocks PerformClick, but its message loop
                    // still delivers this WinForms timer's ticks, so the handler can drive the
                    // dialog from inside the blocked call.
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            // Each tick performs at most one queued step on the first open login
                            // dialog, records the dialog and the message shown after the step,
                            // then returns.
                            if (f is FrmSysLogin && steps.Count > 0)
                            {
                                dialogs.Add(f);
                                steps.Dequeue()(f);
                                messages.Add(Ui.Find(f, "lblMessage").Text);
                                return;
                            }
                        }
                    };
                    Action<Form, string, string, string> login = (f, user, password, buttonName) =>
                    {
                        Ui.Find(f, "txtUserName").Text = user;
                        Ui.Find(f, "txtPassword").Text = password;
                        ((Button)Ui.Find(f, buttonName)).PerformClick();
                    };
                    timer.Start();

                    int mark = Ui.Log.Length;
                    // Cancelling the first dialog must leave the button's action unrun; that step
                    // produces messages[0].
                    steps.Enqueue(f => login(f, "admin", "123456", "btnCancel"));
                    button.PerformClick();
                    Assert.DoesNotContain(action, LogAfter(mark));

                    // Three steps for one click: empty fields produce messages[1], a wrong
                    // password messages[2], and the good login then lets the action run.
                    steps.Enqueue(f => login(f, "", "", "btnOK"));
                    steps.Enqueue(f => login(f, "admin", "bad", "btnOK"));
                    steps.Enqueue(f => login(f, "admin", "123456", "btnOK"));
                    button.PerformClick();
                    AddAutoScreen();
                    steps.Enqueue(f => login(f, "admin", "123456", "btnCancel"));
                    // The protected auto screen asks for a login again; after a cancel the form
                    // stays cached but is not placed in the panel.
                    Engine.Run("auto", new Panel());
                    timer.Stop();
                    Assert.Null(Engine.getActiveFrmByName("auto").Parent);
                    Assert.All(dialogs, f => Assert.True(f.IsDisposed));
                    Assert.Equal("请输入用户名", messages[1]);
                    Assert.Equal("用户名或密码错误", messages[2]);
                    Assert.Contains(action, LogAfter(mark));
                    // The successful login stays in effect as the shared user for the tests that
                    // follow.
                    Assert.Equal("admin", UserInfo.Instance.UserID);
                }
                finally
                {
                    Engine.CloseAllForms();
                }
            });
        }

        [Fact]
        public void ReturnMainPageKeepsMainHidesAutoAndClosesTheRest()
        {
            Ui.Run(() =>
            {
                try
                {
                    AddAutoScreen();
                    FrmRunTemplate main = Show("Main");
                    FrmRunTemplate auto = Show("auto");
                    Show("Second");
                    // Returning to Main from Second keeps Main visible, hides the auto screen
                    // while keeping it cached, and closes Second.
                    Engine.returnMainPage("Second");
                    Assert.True(main.Visible);
                    Assert.Same(auto, Engine.getActiveFrmByName("auto"));
                    Assert.False(auto.Visible);
                    Assert.Null(Engine.getActiveFrmByName("Second"));

                    // CloseAllForms then disposes everything, including the hidden auto form.
                    Engine.CloseAllForms();
                    Assert.True(main.IsDisposed);
                    Assert.Null(Engine.getActiveFrmByName("Main"));
                    Assert.Null(Engine.getActiveFrmByName("auto"));
                }
                finally
                {
                    Engine.CloseAllForms();
                }
            });
        }

        #endregion
    }
}
