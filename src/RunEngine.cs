/*
 * Runs configured operator screens: a lazily created single engine loads the project tree from the
 * one .mprj file in the project folder, points the equipment factory and the action service at it,
 * and starts background reading when a device file exists. Init, which calls Reload, must run
 * before Simulation or Run, because both read _projectPath and the screens are located through
 * _tree. Each screen is rebuilt by copying the components of a freshly loaded designer host into a
 * new FrmRunTemplate, wiring configured actions onto their events, and caching the form in
 * _runForms under its tree node name. Each equipment reading walks the cached forms and posts
 * ProcessReadData onto each visible form's thread. That method writes either the raw reading for a
 * configured key or a formula result from the shared expression analyzer into control properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using System.Xml;
using Host;
using ICSharpCode.Core;
using Zenrolor.ActionService;
using Zenrolor.Basic;
using Zenrolor.Codd.DB;
using Zenrolor.Controls.Base;
using Zenrolor.Core.Service;
using Zenrolor.Docking;
using Zenrolor.Equips;
using Zenrolor.Gui.Workbench;

namespace Zenrolor.Gui.Common
{
    /// <summary>
    /// Instances come only through Instance because the constructor is private, so the analyzer,
    /// the project tree and the run-form cache are shared by every caller.
    /// </summary>
    public class RunEngine
    {
        /// <summary>
        /// 表达式分析器
        /// </summary>               
        private AccidenceAnalyzer express;

        /// <summary>
        /// 工程路径
        /// </summary>
        private string _projectPath = string.Empty;
        /// <summary>
        /// 工程导航树
        /// </summary>
        private TreeView _tree = null;
        /// <summary>
        /// 单例
        /// </summary>
        private static RunEngine _instance;

        /// <summary>
        /// 在运行的画面
        /// </summary>
        private Dictionary<string, Form> _runForms = new Dictionary<string, Form>();
        /// <summary>
        /// 外部设备是否已经接入
        /// </summary>
        private bool _isLoad = false;

        /// <summary>
        /// 是否在组态预览测控画面
        /// </summary>
        private bool _isControlPruview = false;
        /// <summary>
        /// Fixed by Init; BindEvent reads it to decide whether a run form keeps its MCPurview login
        /// gate.
        /// </summary>
        public bool IsControlPruview
        {
            get { return _isControlPruview; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        private RunEngine()
        {
            //初始化表达式分析器
            express = new AccidenceAnalyzer();
            // Both analyzer hooks are attached once, here, so ExpressValue can resolve variables
            // against equipment readings and call math functions on every later evaluation.
            express.OnAccidenceAnalysis += new AccidenceAnalyzer.AccidenceAnalysis(express_OnAccidenceAnalysis);
            // Function calls inside formulas are answered by express_OnCallBack, which handles
            // only the listed single-argument math functions.
            express.OnCallBack += new AccidenceAnalyzer.CallBack(express_OnCallBack);
        }

        /// <summary>
        ///获取单实列
        /// </summary>
        /// <returns></returns>
        public static RunEngine Instance
        {
            get
            {
                // Created on the first read of Instance; every later read returns that same
                // object.
                if (_instance == null)
                {
                    _instance = new RunEngine();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 工程管理的导航树
        /// </summary>
        public TreeView Tree
        {
            // Null until a Reload finds exactly one project file; Run searches this tree by node
            // name.
            get { return _tree; }
        }

        /// <summary>
        /// 初始化运行引擎
        /// </summary>
        /// <param name="projectPath">工程目录。</param>
        /// <param name="isAutoRun">是否自动运行。</param>
        public bool Init(string projectPath, bool isAutoRun, bool isControlPurview)
        {
            // Init only records its arguments; all loading happens in Reload, whose result it
            // returns.
            ICSharpCode.Core.LoggingService.Debug("运行引擎初始化...");
            _projectPath = projectPath;
            _isControlPruview = isControlPurview;
            return Reload(isAutoRun);
        }

        /// <summary>
        /// 重新加载工程文件
        /// </summary>
        public bool Reload(bool isAutoRun)
        {
            // Can be called again to reload; each successful call builds a new tree and restarts
            // equipment reading.
            ICSharpCode.Core.LoggingService.Info("工程文件路径：" + _projectPath);
            string projectName = string.Empty;

            //找到工程文件（有且只有一个工程文件）
            string[] tmpProjectName = Directory.GetFiles(_projectPath, "*.mprj", SearchOption.TopDirectoryOnly);

            // Exactly one .mprj file in the top folder is accepted. Zero files, or two such as
            // a.mprj and b.mprj (Length 2), leave projectName empty and take the fallback branch
            // below.
            if (tmpProjectName != null && tmpProjectName.Length == 1)
            {
                projectName = tmpProjectName[0];
            }

            if (!string.IsNullOrWhiteSpace(projectName))
            {
                //载入xml用户组态工程
                _tree = new TreeView();
                // A new TreeView replaces any earlier one, so nodes held from a previous load are
                // no longer part of Tree.
                TreeViewHelper.LoadFromXml(_tree, projectName);

                //载入某个工程对应数据源到内存
                ResetProjectDataSourceFactory();
            }
            else
            {
                // Without a project file the current user is given the id, name and role "-99".
                // The method returns false before touching devices or actions, and _tree keeps
                // whatever an earlier load left there.
                ICSharpCode.Core.LoggingService.Error("缺少工程文件(mprj)...让系统以超级用户方式运行...");
                Zenrolor.Basic.UserInfo.Instance.UserID = "-99";
                Zenrolor.Basic.UserInfo.Instance.UserName = "-99";
                Zenrolor.Basic.UserInfo.Instance.RoleID = "-99";
                return false;
            }

            //节点0结点的Tag:工程名称
            string projectWizardName = _tree.Nodes[0].Tag as string;
            //工程路径
            RunSchema.Instance.ProjectPath = _projectPath;
            //工程数据映射文件路径
            RunSchema.Instance.EventConfigPath = Path.Combine(Application.StartupPath, "Data", "EventConfig", projectWizardName);

            #region 启动外部设备接口（测量设备，物流设备,通信设备等）
            // A previous successful device start is stopped on its own thread before the factory
            // is configured again; clearing the flag keeps it false if no device file is found
            // this time.
            System.Threading.Thread stopThread = null;
            if (_isLoad)
            {
                stopThread = new System.Threading.Thread(() => Factory.Instance.AllReadStop());
                stopThread.Start();
                _isLoad = false;
            }
            //获取设备配置文件路径
            string xmlfile = string.Empty;
            // The device file path mirrors the node's position below the root, with ".xml"
            // appended. If no node is named nodeDevice, xmlfile stays empty, File.Exists returns
            // false, and device reading is skipped.
            TreeNode deviceNode = TreeViewHelper.GetFirstNodeByNodeName(_tree, "nodeDevice");
            if (deviceNode != null)
            {
                xmlfile = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(deviceNode)) + ".xml";
            }

            //判断设备组态配置文件是否存在
            if (File.Exists(xmlfile))
            {
                // The name, config file and both callbacks are set before reading starts, so the
                // first readings already reach OnReadData.
                Zenrolor.Equips.Factory.Instance.ProjectWizardName = projectWizardName;

                //单例设备工厂，设备配置文件
                Zenrolor.Equips.Factory.Instance.ConfigFile = xmlfile;
                //单例设备工厂，添加设备数据读取事件
                Zenrolor.Equips.Factory.Instance.SetAllReadDataEvent(OnReadData);
                Zenrolor.Equips.Factory.Instance.SetAllExceptEvent(OnExceptData);

                // Reading starts on a separate thread, so Reload returns without waiting for the
                // devices; that thread first waits for the stop above, so the stop cannot come
                // after the new start. _isLoad marks that the next Reload must stop them.
                new System.Threading.Thread(() => { if (stopThread != null) stopThread.Join(); Factory.Instance.AllReadStart(); }).Start();
                _isLoad = true;
            }
            #endregion
            //单例动作服务
            
            Zenrolor.ActionService.Service.Instance.IniRuntimeAction(projectWizardName, isAutoRun);            
            // Returns true whether or not a device file was found; only _isLoad records that.
            return true;
        }


        /// <summary>
        /// 获取工程的数据源文件路径
        /// </summary>
        /// <returns></returns>
        private string GetProjectDataSourceFile()
        {
            // The data-source file is located the same way as the device file, from the first node
            // named nodeDataSource.
            string xmlFile = string.Empty;
            if (_tree != null)
            {
                TreeNode dataSourceNode = TreeViewHelper.GetFirstNodeByNodeName(_tree, "nodeDataSource");
                xmlFile = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(dataSourceNode)) + ".xml";
                return xmlFile;
            }
            else
            {
                // An empty result makes ResetProjectDataSourceFactory skip the refresh.
                ICSharpCode.Core.LoggingService.Debug("获取工程数据源文件失败，原因：工程面板未初始化!");

                return string.Empty;
            }
        }

        /// <summary>
        /// 重置工程的数据源工厂
        /// </summary>
        private void ResetProjectDataSourceFactory(params CallBackDelegate[] callBack)
        {
            // Callbacks are passed straight to the data-source factory. Reload passes none, so the
            // array is empty there.
            string dataSource = GetProjectDataSourceFile();
            if (!string.IsNullOrEmpty(dataSource))
            {
                // Reloads the in-memory data source from the project's data-source XML.
                DataSourceFactory.Instance.RefreshDataFromFile(dataSource, callBack);
            }
        }

        /// <summary>
        /// 预览显示界面
        /// </summary>
        /// <param name="node">树结点，以确定显示路径和窗体信息</param>
        /// <param name="showType">显示窗体的方式</param>
        public void Simulation(TreeNode node, FormShowType showType)
        {
            // Any exception while building or showing is logged with its stack and swallowed, so a
            // failed screen simply does not appear; a designer host loaded for it is disposed.
            HostControl comp = null;
            try
            {
                // A missing device connection is only logged; the screen is still built and shown,
                // but no readings will update it.
                if (!_isLoad)
                {
                    ICSharpCode.Core.LoggingService.Debug("运行引擎未初始化，或组态工程缺少设备文件...");
                }
                //线程检查暂时改为false
                Control.CheckForIllegalCrossThreadCalls = false;
                // The screen layout file sits at the node's path below the root plus ".xml", the
                // same scheme as the device file.
                string formFilename = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(node)) + ".xml";

                // The name always ends in ".xml", so it is never empty; File.Exists is the check
                // that decides whether anything is shown.
                if (!string.IsNullOrEmpty(formFilename) && File.Exists(formFilename))
                {
                    //用来保存新创建的窗体
                    FrmRunTemplate frm = null;
                    //首先确认该refrms是否释放掉如果已经释放掉则清除
                    if (_runForms.ContainsKey(node.Name))
                    {
                        // A cached form that was disposed is dropped so the next step builds a
                        // replacement instead of showing a dead form.
                        if (_runForms[node.Name].IsDisposed)
                        {
                            lock (_runForms) _runForms.Remove(node.Name);
                        }
                    }
                    //构造新的窗体
                    if (!_runForms.ContainsKey(node.Name))
                    {
                        //清空内存中旧的已经释放的frmrunTemplate                    
                        string[] keys = Workbench.WorkbenchSingleton.Workbench.ViewContentDic.Keys.ToArray();
                        // Disposed run forms are also removed from the workbench's view table, so
                        // the name check below cannot find a closed view.
                        foreach (string key in keys)
                        {
                            //如果内存中的窗体已经释放则从ViewContentDic中删除
                            if ((Workbench.WorkbenchSingleton.Workbench.ViewContentDic[key] as FrmRunTemplate).IsDisposed)
                            {
                                Workbench.WorkbenchSingleton.Workbench.ViewContentDic.Remove(key);
                            }
                        }
                        // If the workbench already holds a live view named after the layout file
                        // (without extension), that form is reused. In that case it is not added
                        // to _runForms.
                        if (!Workbench.WorkbenchSingleton.Workbench.ViewContentDic.ContainsKey(Path.GetFileNameWithoutExtension(formFilename)))
                        {
                            //用来保存解析的文件
                            Dictionary<string, ObjectDescriptor> compDic = XmlHandler.ParseFormXml(formFilename);
                            // Loading the layout into a designer host gives the original
                            // components. mComponents lists them with the root form first, which
                            // the code below relies on.
                            HostSurfaceManager surfaceManager = global::Zenrolor.Core.Service.ZenrolorServiceManager.Instance.HostSurfaceManager;
                            comp = surfaceManager.LoadNewHost(formFilename);
                            List<IComponent> hostComponents = surfaceManager.basicHostLoader.mComponents;

                            // CopyComponent returns the very object it was given, so frm stays
                            // the form that is cached once it is fully built.
                            frm = new FrmRunTemplate();

                            if (hostComponents.Count > 0)
                            {
                                // The root form's site name, public fields and listed properties
                                // are copied onto the run form.
                                frm = CopyComponent(compDic, hostComponents[0], frm) as FrmRunTemplate;
                            }
                            // The remaining components are handled in host order. A control's
                            // parent is found only among controls already added, so a parent that
                            // appears later in the list leaves the child on the form itself.
                            for (int i = 1; i < hostComponents.Count; i++)
                            {
                                // Each copy is made through the type's public parameterless
                                // constructor; a type without one throws, and the outer catch ends
                                // the build.
                                Type cpType = hostComponents[i].GetType();
                                //获得Host中相应控件的类型的一个新实例
                                Component component = Activator.CreateInstance(cpType) as Component;
                                //拷贝其它属性
                                component = CopyComponent(compDic, hostComponents[i], component);
                                // Controls are placed under the control whose site name equals the
                                // ParentName saved in the layout, or on the form when none
                                // matches.
                                if (component is System.Windows.Forms.Control)
                                {
                                    //// 获取当前控件的父控件
                                    Control parentControl = FindParentControl(compDic, frm, (Control)component);
                                    if (parentControl == null)
                                        frm.Controls.Add(component as System.Windows.Forms.Control);
                                    else
                                        parentControl.Controls.Add(component as System.Windows.Forms.Control);
                                }
                                else
                                {
                                    // The site name is read before adding because Container.Add
                                    // renames the component. This branch relies on CopyComponent
                                    // having given the copy a site, which happens only when the
                                    // source had one.
                                    string cName = component.Site.Name;
                                    frm.Container.Add(component);
                                    component.Site.Name = cName;//添加到container后name被改,改回来
                                }
                                //绑定Component的控件属性url,event
                                BindEvent(component);
                            }
                            // The designer host is disposed once every component has been copied;
                            // the run form holds only copies.
                            comp.Dispose();
                            GC.Collect();
                            // The form's own events are bound last, after all its children were
                            // bound in the loop.
                            BindEvent(frm);
                            // Disposal calls frm_Disposed, which removes the form from _runForms
                            // by its Name.
                            frm.Disposed += new EventHandler(frm_Disposed);
                            // Cached only now, so a build that throws is not shown on later opens.
                            lock (_runForms) _runForms.Add(node.Name, frm);
                        }
                        else
                        {
                            frm = Workbench.WorkbenchSingleton.Workbench.ViewContentDic[Path.GetFileNameWithoutExtension(formFilename)] as FrmRunTemplate;
                        }
                    }
                    else
                    {
                        frm = _runForms[node.Name] as FrmRunTemplate;
                    }
                    //显示界面
                    switch (showType)
                    {
                        // Embedded mode shows the form as a workbench view keyed by the layout
                        // file name.
                        case FormShowType.EmbedMainWorkbench:
                            Workbench.WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(formFilename), frm);
                            break;
                        case FormShowType.UnEmbedMainWorkbench:
                            frm.Show();
                            break;
                        case FormShowType.DialogUnEmbedMainWorkbench:
                            // Modal mode blocks the caller until the form closes, with the
                            // workbench as owner.
                            frm.ShowDialog(Workbench.WorkbenchSingleton.Workbench as Form);
                            break;
                        // Double-screen mode shows the form borderless and maximized on a
                        // non-primary screen. With several secondary screens the same form is
                        // moved to each in turn and stays on the last one. With a single screen it
                        // falls back to an embedded view.
                        case FormShowType.DoubleShow:
                            Screen[] screens = Screen.AllScreens;
                            if (screens.Length > 1)
                            {
                                foreach (var s in screens)
                                {
                                    if (s.Primary == false)
                                    {
                                        frm.ShowInTaskbar = false;
                                        frm.Show();
                                        frm.Left = s.WorkingArea.Location.X;
                                        frm.Top = s.WorkingArea.Location.Y;
                                        frm.WindowState = FormWindowState.Maximized;
                                        frm.FormBorderStyle = FormBorderStyle.None;
                                    }
                                }
                            }
                            else
                            {
                                Workbench.WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(formFilename), frm);
                            }
                            break;
                        case FormShowType.AutoHire:
                            // Floating mode shows the view undocked from the workbench.
                            Workbench.WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(formFilename), frm, DockState.Float);
                            break;
                    }
                  
                }
            }
            catch (Exception ex)
            {
                if (comp != null) comp.Dispose();
                ICSharpCode.Core.LoggingService.Error(ex.Message);
                ICSharpCode.Core.LoggingService.Error(ex.StackTrace);
            }

        }

        /// <summary>
        /// 指定类型显示界面
        /// </summary>
        /// <param name="formFile">形如Form\人机界面.xml</param>
        /// <param name="panelControl">显示的父容器</param>
        public void Run(string formFile, Panel panelControl)
        {
            // Tree must already be loaded; the node is the first one whose name equals formFile.
            TreeNode node = TreeViewHelper.GetFirstNodeByNodeName(Tree, formFile);
            Simulation(node, panelControl);
        }

        /// <summary>
        /// 预览显示界面
        /// </summary>
        /// <param name="node">树结点，以确定显示路径和窗体信息</param>
        /// <param name="panelControl">显示的父容器</param>
        public void Simulation(TreeNode node, Panel panelControl)
        {
            // This overload hosts the screen inside a caller's panel instead of the workbench, and
            // it never reuses workbench views.
            HostControl comp = null;
            try
            {
                // Calls that reach this lock run one at a time; the lock object is the shared
                // string.Empty instance.
                lock (string.Empty)
                {
                    if (!_isLoad)
                    {
                        ICSharpCode.Core.LoggingService.Debug("运行引擎未初始化，或组态工程缺少设备文件...");
                    }

                    //线程检查暂时改为false
                    Control.CheckForIllegalCrossThreadCalls = false;

                    // Same layout-file rule as the workbench overload: the node's path below the
                    // root plus ".xml".
                    string formFilename = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(node)) + ".xml";

                    if (!string.IsNullOrEmpty(formFilename) && File.Exists(formFilename))
                    {
                        //用来保存新创建的窗体
                        FrmRunTemplate frm = null;
                        //首先确认该refrms是否释放掉如果已经释放掉则清除
                        if (_runForms.ContainsKey(node.Name))
                        {
                            // A disposed cached form is dropped so that it is rebuilt below.
                            if (_runForms[node.Name].IsDisposed)
                            {
                                lock (_runForms) _runForms.Remove(node.Name);
                            }
                        }
                        //构造新的窗体
                        if (!_runForms.ContainsKey(node.Name))
                        {
                            //用来保存解析的文件
                            Dictionary<string, ObjectDescriptor> compDic = XmlHandler.ParseFormXml(formFilename);
                            // The build repeats the workbench overload's steps: host load, root
                            // copy, then every other component copied, parented and bound in host
                            // order.
                            HostSurfaceManager surfaceManager = global::Zenrolor.Core.Service.ZenrolorServiceManager.Instance.HostSurfaceManager;
                            comp = surfaceManager.LoadNewHost(formFilename);
                            List<IComponent> hostComponents = surfaceManager.basicHostLoader.mComponents;

                            // CopyComponent hands back this same object, cached once fully built.
                            frm = new FrmRunTemplate();

                            if (hostComponents.Count > 0)
                            {
                                // Root form settings come from the first host component.
                                frm = CopyComponent(compDic, hostComponents[0], frm) as FrmRunTemplate;
                            }
                            // Controls whose parent comes later in host order end up directly on
                            // the form.
                            for (int i = 1; i < hostComponents.Count; i++)
                            {
                                // Requires a public parameterless constructor on every component
                                // type.
                                Type cpType = hostComponents[i].GetType();
                                //获得Host中相应控件的类型的一个新实例
                                Component component = Activator.CreateInstance(cpType) as Component;
                                //拷贝其它属性
                                component = CopyComponent(compDic, hostComponents[i], component);
                                // Parent lookup matches the ParentName saved for this component
                                // against site names already on the form.
                                if (component is System.Windows.Forms.Control)
                                {
                                    //// 获取当前控件的父控件
                                    Control parentControl = FindParentControl(compDic, frm, (Control)component);
                                    if (parentControl == null)
                                        frm.Controls.Add(component as System.Windows.Forms.Control);
                                    else
                                        parentControl.Controls.Add(component as System.Windows.Forms.Control);
                                }
                                else
                                {
                                    // The site name is restored after Container.Add renames it.
                                    string cName = component.Site.Name;
                                    frm.Container.Add(component);
                                    component.Site.Name = cName;//添加到container后name被改,改回来
                                }
                                //绑定Component的控件属性url,event
                                BindEvent(component);
                            }
                            // The host is disposed after copying; only the copies stay alive.
                            comp.Dispose();
                            GC.Collect();
                            // The form's own configured events are wired after its children.
                            BindEvent(frm);
                            // frm_Disposed fits FormClosingEventHandler because
                            // FormClosingEventArgs derives from EventArgs. Here the cache entry is
                            // cleared when the form starts closing, not when it is disposed.
                            frm.FormClosing += new FormClosingEventHandler(frm_Disposed);
                            lock (_runForms) _runForms.Add(node.Name, frm);
                        }
                        else
                        {
                            frm = _runForms[node.Name] as FrmRunTemplate;
                        }
                        //显示界面
                        if (frm.MCPurview)
                        {
                            // A form with MCPurview set needs a successful login first. A
                            // cancelled login returns without showing it, and the built form stays
                            // cached.
                            using (FrmSysLogin MCFrm = new FrmSysLogin(frm, null))
                            {
                                if (MCFrm.ShowDialog() != DialogResult.OK)
                                {
                                    return;
                                }
                                else
                                {
                                    MCFrm.Close();
                                }
                            }
                        }
                        // The form becomes a borderless child control filling the panel, which
                        // requires TopLevel to be false before it is added.
                        frm.TopLevel = false;
                        frm.Dock = DockStyle.Fill;
                        frm.FormBorderStyle = FormBorderStyle.None;
                        panelControl.Controls.Add(frm);
                        frm.Show();
                        // A form already in the panel is raised above the panel's other children.
                        frm.BringToFront();
                    }
                }
            }
            catch (Exception ex)
            {
                if (comp != null) comp.Dispose();
                ICSharpCode.Core.LoggingService.Error(ex.Message);
                ICSharpCode.Core.LoggingService.Error(ex.StackTrace);
            }

        }

        /// <summary>
        /// 获取窗体中的所有控件
        /// </summary>
        /// <param name="frm">窗体</param>
        /// <returns>所有控件</returns>
        private static Control[] GetAllControlsByForm(Form frm)
        {
            // Returns every descendant in depth-first pre-order. A form holding a Panel that
            // contains a Label yields [Panel, Label].
            List<Control> allControlsByParentControl = new List<Control>();
            GetAllControlsByParentControl(allControlsByParentControl, frm);
            return allControlsByParentControl.ToArray();
        }

        /// <summary>
        /// 获取某个控件组织结构下的所有控件，递归调用
        /// </summary>
        /// <param name="controlList">运行控件集合</param>
        /// <param name="parentControl">子控件的父控件</param>
        private static void GetAllControlsByParentControl(List<Control> controlList, Control parentControl)
        {
            // Each child is listed before its own children, at any depth.
            foreach (Control control in parentControl.Controls)
            {
                controlList.Add(control);
                GetAllControlsByParentControl(controlList, control); //递归调用
            }
        }

        /// <summary>
        /// 找到拷贝控件的父控件
        /// </summary>
        /// <param name="dic">用来保存Url和Event等属性的字典</param>
        /// <param name="top">顶层控件</param>
        /// <param name="c">当前需要找父控件的控件</param>
        /// <returns>找到的父控件</returns>
        private static Control FindParentControl(Dictionary<string, ObjectDescriptor> dic, Control top, Control c)
        {
            // Depth-first search in which each child's subtree is checked before the child itself.
            // top is never matched, so a null result tells the caller to use the form. dic must
            // hold an entry for c's name, otherwise the indexer throws KeyNotFoundException.
            string objName = GetComponentName(c);
            foreach (Control control in top.Controls)
            {
                Control found = FindParentControl(dic, control, c);
                if (found != null)
                    return found;
                else if (control.Site != null && control.Site.Name == dic[objName].ParentName)
                    return control;
            }
            // Reached when no control under top has the site name recorded as c's parent,
            // including when top has no children.
            return null;
        }

        /// <summary>
        /// 从源组件向目标组件拷贝所有属性
        /// </summary>
        /// <param name="dic">用来保存Url和Event等属性的字典</param>
        /// <param name="source">源控件</param>
        /// <param name="destination">目标控件</param>
        /// <returns>拷贝后的新控件</returns>
        private static Component CopyComponent(Dictionary<string, ObjectDescriptor> dic, IComponent source, IComponent destination)
        {
            // Copies onto destination in three passes: the site name, then every public field,
            // then the properties named in the layout entry. It returns destination itself, not a
            // new object.
            Type type = source.GetType();
            Component destinationObj = destination as Component;
            if (source.Site != null)
            {
                // A destination without a site gets one from a new container built on the source's
                // designer host, then takes the source's site name. A destination that already has
                // a site just takes the name.
                if (destinationObj.Site == null)
                {
                    // 为组件指定指定应用程序域，重新设置Site的容器为destinationObj
                    destinationObj.Site = new IDEContainer(
                        source.Site.GetService(typeof(IDesignerHost)) as IDesignerHost).CreateSite(destinationObj);
                    destinationObj.Site.Name = source.Site.Name;
                }
                else
                {
                    destinationObj.Site.Name = source.Site.Name;
                }
            }

            // 获取源组件的的所有属性
            PropertyDescriptorCollection controlPro = TypeDescriptor.GetProperties(source);
            PropertyInfo[] pro = type.GetProperties();
            FieldInfo[] fi = type.GetFields();
            // Public fields are copied directly, except a field named isRuntime, which is always
            // set to true on the copy.
            foreach (FieldInfo item in fi)
            {
                if (item.Name == "isRuntime") item.SetValue(destinationObj, true);
                else item.SetValue(destinationObj, item.GetValue(source));
            }

            // The layout entry is looked up by the source's name. A component missing from dic
            // throws KeyNotFoundException, and the calling Simulation logs it and stops.
            string objName = GetComponentName(source);
            List<string> pros = dic[objName].Properties;

            // 枚举对象所有的属性
            foreach (PropertyInfo item in pro)
            {
                // 如果属性可读可写，则拷贝属性
                if (item.CanRead & item.CanWrite && pros.Contains(item.Name))
                {
                    //获取属性相应的值
                    PropertyDescriptor propertyDescriptor = controlPro[item.Name];
                    // Read-write properties listed in the layout take the source's value, read
                    // through its type descriptor and written through reflection.
                    item.SetValue(destinationObj, propertyDescriptor.GetValue(source), null);
                }
                // 如果属性可读、包含、并且是一个集合，则枚举集合的成员，并且添加到destinationObj集合中
                else if (item.CanRead == true && pros.Contains(item.Name) &&
                    typeof(IList).IsAssignableFrom(item.PropertyType))
                {
                    // Listed properties that are not writable but hold an IList are filled item by
                    // item instead. The source items are first copied to an array, so adding to
                    // the target list cannot disturb the loop.
                    PropertyDescriptor propertyDescriptor = controlPro[item.Name];
                    IList iList = propertyDescriptor.GetValue(source) as IList;//源控件集合
                    IList iListTarget = item.GetValue(destinationObj, null) as IList;//构造控件集合
                    object[] items = new object[iList.Count];
                    iList.CopyTo(items, 0);

                    //把自定义Component（source 控件为容器） 相应的子控件添加到frm中,迭代此方法直到没有子集合可以拷贝
                    foreach (object obj in items)
                    {
                        // Only items of public types are copied; each copy comes from that type's
                        // parameterless constructor.
                        if (obj.GetType().IsPublic)
                        {
                            //拷贝所有属性
                            object newObj = Activator.CreateInstance(obj.GetType());
                            // Items are copied recursively with the same rules, so nested
                            // collections are rebuilt to any depth. Each item needs its own entry
                            // in dic.
                            newObj = CopyComponent(dic, obj as System.ComponentModel.Component,
                                newObj as System.ComponentModel.Component);
                            // Copied items are added to the destination's own list, and their
                            // actions are bound at once, since the caller's BindEvent reaches only
                            // the top component.
                            iListTarget.Add(newObj);

                            //绑定Component的控件属性url,event  因为此方法存在递归调用此处执行递归中的最内层控件
                            BindEvent(newObj as System.ComponentModel.Component);
                        }
                    }
                }
            }
            return destinationObj;
        }

        /// <summary>
        /// 从表单xml或运行画面中获取组件名称
        /// </summary>
        /// <param name="source">源对象</param>
        /// <returns>组建的名称</returns>
        private static string GetComponentName(System.ComponentModel.IComponent source)
        {
            // The site name wins whenever it is set; otherwise the name is parsed out of ToString.
            if (source.Site != null && !string.IsNullOrEmpty(source.Site.Name))
            {
                return source.Site.Name;
            }
            string cName = source.ToString();
            string objName = string.Empty;
            // For text like "label1 [Foo]", "[" is at index 7 and Substring(0, 6) gives "label1".
            // The character just before "[" is dropped, which assumes a space there.
            if (cName.IndexOf("[") > 0)
                objName = cName.Substring(0, cName.IndexOf("[") - 1).Trim();
            else if (cName.IndexOf("{") > 0)
                objName = cName.Substring(cName.IndexOf("{") + 1, cName.IndexOf("}") - cName.IndexOf("{") - 1).Trim();
            else
                objName = cName;
            return objName;
        }

        /// <summary>
        /// 动态绑定Component相应的属性
        /// </summary>
        /// <param name="o">需要绑定的对象</param>
        private static void BindEvent(Component o)
        {
            // The event map is matched on the component's short type name, without the namespace.
            string cname = o.GetType().Name;
            XmlNode retArg = PublicConfig.Instance.EventXmlDoc.SelectSingleNode(
                string.Format("Components/Component[@Name=\"{0}\"]", cname));
            if (retArg != null)
            {
                // Each Property node names a property holding the configured actions and, in
                // ControlPropertyName, the event that should run them.
                XmlNodeList propertyNodes = retArg.SelectNodes("Propertys/Property");
                foreach (XmlNode n in propertyNodes)
                {
                    PropertyInfo eventProperty = o.GetType().GetProperty(n.Attributes["Name"].Value);
                    if (eventProperty == null) continue;    //如果无该属性，则不调用

                    object actionList = eventProperty.GetValue(o, null);
                    if (actionList != null)
                    {
                        // Only a non-empty List<DesignAction> counts as configured actions;
                        // anything else, or an empty list, is skipped.
                        if ((actionList as List<DesignAction>) == null ||
                            (actionList as List<DesignAction>).Count == 0)
                        {
                            continue;
                        }
                        //获得控件相应属性
                        if (n.Attributes["ControlPropertyName"] == null)
                        {
                            continue;
                        }
                        string controlPropertyName = n.Attributes["ControlPropertyName"].Value;
                        if (!string.IsNullOrEmpty(controlPropertyName))
                        {
                            // A ControlPropertyName that names no event on the type is ignored.
                            EventInfo eventInfo = o.GetType().GetEvent(controlPropertyName);
                            if (eventInfo != null)
                            {
                                //只是控件页调用，显示测控选择框
                                if (o.GetType() == typeof(FrmRunTemplate))
                                {
                                    // Only for FrmRunTemplate, and only when one of its events is
                                    // bound: outside control-preview mode MCPurview is set to
                                    // false. When preview mode is on, the value copied from the
                                    // layout stays.
                                    if (!RunEngine.Instance.IsControlPruview)
                                    {
                                        (o as FrmRunTemplate).MCPurview = RunEngine.Instance.IsControlPruview;
                                    }
                                }
                                // The handler object wraps this component and its action list.
                                MCEventHandler actionProxy = new MCEventHandler(o, actionList);//创建相应的worker对象

                                #region 动态生成Event 并赋予执行
                                // The emitted method's signature copies the event delegate's
                                // Invoke, so it can be bound to that event type.
                                Type delegateType = eventInfo.EventHandlerType;
                                MethodInfo invoke = delegateType.GetMethod("Invoke");//委托的含义
                                if (invoke == null) continue;
                                ParameterInfo[] parameters = invoke.GetParameters();
                                Type[] parameterTypes = new Type[parameters.Length];
                                for (int i = 0; i < parameters.Length; i++)
                                {
                                    parameterTypes[i] = parameters[i].ParameterType;
                                }
                                AssemblyName assName = new AssemblyName();
                                // Every bound event gets its own dynamic assembly, module and
                                // type, kept apart by fresh GUIDs in their names. The assembly is
                                // collectible, so it is unloaded once its handler is unreachable.
                                assName.Name = "DynamicTypes" + Guid.NewGuid().ToString();
                                AssemblyBuilder asmDynTypes = AppDomain.CurrentDomain.DefineDynamicAssembly(assName, AssemblyBuilderAccess.RunAndCollect);
                                ModuleBuilder moduleBuilder = asmDynTypes.DefineDynamicModule(assName.Name);
                                string typeName = "Handler" + Guid.NewGuid().ToString();
                                TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public);
                                string eventOwnerMethodName = "DynamicHandler_" + Guid.NewGuid().ToString();
                                MethodBuilder methodBuilder = typeBuilder.DefineMethod(eventOwnerMethodName, MethodAttributes.Public, invoke.ReturnType, parameterTypes);
                                // actionProxy is kept in a static field of the generated type,
                                // so the emitted body can call ExecuteAction on it.
                                FieldBuilder proxyField = typeBuilder.DefineField("actionProxy", typeof(MCEventHandler), FieldAttributes.Public | FieldAttributes.Static);
                                ILGenerator iLGenerator = methodBuilder.GetILGenerator();
                                // The emitted body pushes the handler object, the event's two
                                // arguments, and the event name, then calls ExecuteAction and
                                // returns. Argument 0 is the generated handler instance, so the
                                // event arguments are 1 and 2.
                                iLGenerator.Emit(OpCodes.Ldsfld, proxyField);
                                iLGenerator.Emit(OpCodes.Ldarg_1);
                                iLGenerator.Emit(OpCodes.Ldarg_2);
                                iLGenerator.Emit(OpCodes.Ldstr, controlPropertyName);
                                iLGenerator.EmitCall(OpCodes.Callvirt, actionProxy.GetType().GetMethod("ExecuteAction"), null);
                                iLGenerator.Emit(OpCodes.Ret);
                                Type builtType = typeBuilder.CreateType();
                                builtType.GetField("actionProxy").SetValue(null, actionProxy);
                                object handlerObject = Activator.CreateInstance(builtType);
                                MethodInfo eventOwner = builtType.GetMethod(eventOwnerMethodName);
                                // The delegate is bound to an instance of the generated type and
                                // added to the component's event.
                                Delegate del = Delegate.CreateDelegate(delegateType, handlerObject, eventOwner);
                                eventInfo.AddEventHandler(o, del);
                                #endregion
                            }
                        }
                    }
                }
            }
        }

        #region DataSource事件

        /// <summary>
        /// 某个加载设备的数据采集量触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private delegate void FormReadDataDelegate(object sender,ReadEventArgs e);

        /// <summary>
        /// Runs on the equipment factory's reading thread. Values are copied to an array first, so
        /// forms added or removed meanwhile do not break the loop.
        /// </summary>
        private void OnReadData(object sender, ReadEventArgs e)
        {
            try
            {
                Form[] forms;
                // The UI thread changes _runForms under the same lock.
                lock (_runForms) forms = _runForms.Values.ToArray();
                foreach (Form frm in forms)
                {
                    // Hidden forms, and run forms with BHaveAction false, are skipped for this
                    // reading.
                    if (!frm.Visible)
                    {
                        continue;
                    }
                    if (frm is FrmRunTemplate)
                    {
                        if(!(frm as FrmRunTemplate).BHaveAction)
                        {
                            continue;
                        }
                    }
                    // The update is posted only when InvokeRequired is true, that is, when the
                    // call comes from a thread other than the form's. A form whose handle is not
                    // yet created reports false and gets no update.
                    if (frm.InvokeRequired)
                    {
                        FormReadDataDelegate read = new FormReadDataDelegate(ProcessReadData);
                        // BeginInvoke returns at once, so several readings can wait in a form's
                        // message queue.
                        frm.BeginInvoke(read, frm, e);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the reading is dropped for the remaining forms.
                ICSharpCode.Core.LoggingService.Error(ex.Message);
            }
        }

        /// <summary>
        /// 更新界面数据源动作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessReadData(object sender, ReadEventArgs e)
        {
            try
            {
               // Called through BeginInvoke on the form's own thread, so the control properties
               // below are set on their UI thread.
               Form frm = sender as Form;
                //获取当前窗体中所有的控件，
                //目的是为了将组件内部使用的Variable属性绑定数据源的值
                //找到当前窗体的所有控件(所有层次统一处理)
                Control[] allControls = GetAllControlsByForm(frm);
                // Controls at every depth are processed alike, in depth-first order.
                int len = allControls.Length;

                for (int k = 0; k < len; k++)
                {
                    Control control = allControls[k];
                    string componentName = control.GetType().Name;
                   //找到当前控件对应的数据源属性dataObject的参数
                    XmlNode retArg = PublicConfig.Instance.ActionXmlDoc.SelectSingleNode(
                        string.Format("Components/Component[@Name=\"{0}\"]", componentName));       
                    if (retArg != null)
                    {
                        // In the action map, Name names the control property holding a data key or
                        // formula, and ControlPropertyName names the property that receives the
                        // value.
                        XmlNodeList properties = retArg.SelectNodes("Propertys/Property");
                        foreach (XmlNode n in properties)
                        {
                            PropertyInfo dataProperty = control.GetType().GetProperty(n.Attributes["Name"].Value);
                            if (dataProperty == null)
                            {
                                continue;
                            } //如果无该属性，则不调用
                            object dataObject = dataProperty.GetValue(control, null);
                            if (dataObject != null)
                            {
                                if (n.Attributes["ControlPropertyName"] == null)
                                {
                                    continue;
                                }
                                PropertyInfo controlProperty = control.GetType().GetProperty(n.Attributes["ControlPropertyName"].Value);
                                if (controlProperty == null)
                                {
                                    continue;
                                }//如果无该属性，则不调用
                               try
                                {
                                    // e.Data must be a Dictionary<string, object>. If the
                                    // configured text is a key, that reading is converted to the
                                    // target type and set. For key "T1" with reading 25.5 and an
                                    // int target, Convert.ChangeType gives 26.
                                    if (((Dictionary<string, object>)e.Data).ContainsKey(dataObject.ToString()))
                                    {
                                        lock (control)
                                        {
                                            controlProperty.SetValue(control, ChangeType(((Dictionary<string, object>)e.Data)[dataObject.ToString()],
                                            controlProperty.PropertyType.UnderlyingSystemType), null);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Text that is not a key is evaluated as a formula. If
                                            // "T1*2" is not a key and some device reports T1 = 10,
                                            // the result is 20.
                                            object result = ExpressValue(dataObject.ToString());
                                            // A null result (parse or evaluation failure) or a
                                            // boolean result leaves the property unchanged.
                                            if (result != null && !(result is bool))
                                            {
                                                lock (control)
                                                {
                                                    controlProperty.SetValue(control, ChangeType(result,
                                                    controlProperty.PropertyType.UnderlyingSystemType), null);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ICSharpCode.Core.LoggingService.Error(dataObject.ToString() + ex.Message + "\r\n" + ex.StackTrace);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one property is logged with its key or
                                    // formula; the other properties and controls are still
                                    // processed.
                                    ICSharpCode.Core.LoggingService.Error(dataObject.ToString() + ex.Message + "\r\n" + ex.StackTrace);
                                }                          
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ICSharpCode.Core.LoggingService.Error(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 更新界面数据源异常事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private delegate void FormExceptDataDelegate(object sender, Exception e);
        /// <summary>
        /// Exceptions reported by the equipment factory trigger no action here.
        /// </summary>
        private void OnExceptData(object sender, Exception ex)
        {
        }

        #endregion

        #region 辅助函数
        /// <summary>
        /// 强制类型转换
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="type">类型</param>
        /// <returns>强制类型转换后的值</returns>
        private object ChangeType(object value, Type type)
        {
            // A null value becomes a new instance for a generic target type, and null otherwise.
            if (value == null && type.IsGenericType) return Activator.CreateInstance(type);
            if (value == null) return null;
            // A value already of the target type is returned unchanged.
            if (type == value.GetType()) return value;
            // Enum targets accept either a member name as a string or an integer value, so "Red"
            // is parsed and 2 goes through Enum.ToObject.
            if (type.IsEnum)
            {
                if (value is string) return Enum.Parse(type, value as string);
                else return Enum.ToObject(type, Convert.ToInt32(value));
            }
            // Generic non-interface targets such as Nullable<double> convert the value to the
            // first type argument, then pass it to that type's constructor.
            if (!type.IsInterface && type.IsGenericType)
            {
                Type innerType = type.GetGenericArguments()[0];
                object innerValue = ChangeType(value, innerType);
                return Activator.CreateInstance(type, new object[] { innerValue });
            }
            // Strings are parsed to Guid or Version directly, since Convert.ChangeType handles
            // neither.
            if (value is string && type == typeof(Guid)) return new Guid(value as string);
            if (value is string && type == typeof(Version)) return new Version(value as string);
            // A value that is not IConvertible is returned unchanged, leaving any mismatch to the
            // property setter.
            if (!(value is IConvertible)) return value;
            // String conversion follows the current culture, so "3,5" or "3.5" parses depending on
            // the machine's settings.
            return Convert.ChangeType(value, type);

        }
        #endregion
        #region form 事件
        /// <summary>
        /// 从运行容器中清除form事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void frm_Disposed(object sender, EventArgs e)
        {
            // Removes the entry keyed by the form's Name. Simulation caches by node name, so an
            // entry is cleared here only when the two names match.
            Form frm = sender as Form;
            if (_runForms.ContainsKey(frm.Name))
            {
                lock (_runForms) _runForms.Remove(frm.Name);
            }
        }
        #endregion

        /// <summary>
        ///关闭界面上的所有菜单窗体 
        /// </summary>
        public void CloseAllForms()
        {
            // Keys are copied first because entries are removed inside the loop.
            string[] keyarray = new string[_runForms.Keys.Count];
            _runForms.Keys.CopyTo(keyarray, 0);

            foreach (string key in keyarray)
            {
                if (_runForms.ContainsKey(key))
                {
                    // Each live form is closed and removed; entries for already disposed forms
                    // stay in the cache.
                    if (!_runForms[key].IsDisposed)
                    {
                        _runForms[key].Close();
                        lock (_runForms) _runForms.Remove(key);
                    }
                }
            }

        }
        #region 方程解析器回调函数定义
        /// <summary>
        /// The function name is matched case-insensitively through ToUpper, and only param[0] is
        /// used. "sqrt" with 16 returns 4.0. An unknown name sets isOk to false and returns 0.
        /// </summary>
        private static object express_OnCallBack(string funcName, object[] param,ref bool isOk)
        {
            isOk = true;
            string fun = funcName.ToUpper();
            if (fun.Equals("SIN"))
            {
                return Math.Sin(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("COS"))
            {
                return Math.Cos(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("LOG10"))
            {
                return Math.Log10(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("EXP"))
            {
                return Math.Exp(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("ASIN"))
            {
                return Math.Asin(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("ACOS"))
            {
                return Math.Acos(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("ABS"))
            {
                // ABS converts through decimal, so it returns a decimal where the other functions
                // return double, and a NaN argument throws OverflowException.
                return Math.Abs(Convert.ToDecimal(param[0]));
            }
            else if (fun.Equals("ATAN"))
            {
                return Math.Atan(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("CEILING"))
            {
                return Math.Ceiling(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("COSH"))
            {
                return Math.Cosh(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("FLOOR"))
            {
                return Math.Floor(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("SINH"))
            {
                return Math.Sinh(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("SQRT"))
            {
                return Math.Sqrt(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("TAN"))
            {
                return Math.Tan(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("TANH"))
            {
                return Math.Tanh(Convert.ToDouble(param[0]));
            }
            else if (fun.Equals("TRUNCATE"))
            {
                return Math.Truncate(Convert.ToDouble(param[0]));
            }
            else
            {
                isOk = false;
                return 0;
            }
        }

        /// <summary>
        /// A VARIABLE operand is replaced by the first equipment data point whose KeyName equals
        /// the operand text. All equipment and groups are scanned in dictionary order, so a key
        /// shared by two devices takes the one enumerated first.
        /// </summary>
        private  bool express_OnAccidenceAnalysis(ref Operand opd)
        {
            //查询操作数的实际值


            if (opd.Type == OperandType.VARIABLE)
            {
                Dictionary<string, BaseEquip> dicEquip = Factory.Instance.AllEquips;               
                foreach (string key in dicEquip.Keys)
                {
                    Dictionary<string, BaseInfo.Group> dicGroup = dicEquip[key].Group;
                    foreach (string keys in dicGroup.Keys)
                    {
                        BaseInfo.Data[] data = new BaseInfo.Data[dicGroup[keys].Data.Count];
                        // The group's values are copied to an array before the search, so a
                        // collection that changes during the scan does not break the loop.
                        dicGroup[keys].Data.Values.CopyTo(data, 0);
                        foreach (var d in data)
                        {
                            if (d.KeyName.Equals(opd.Value.ToString()))
                            {
                                opd.Type = OperandType.DOUBLE;
                                opd.Value = d.Value;
                                return true;
                            }
                        }

                    }


                }
                // An unknown variable becomes the number 0 and the method returns false. Operands
                // of any other type are left unchanged and return true.
                opd.Type = OperandType.DOUBLE;
                opd.Value = 0;

                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// 解析表达式
        /// </summary>
        private  object ExpressValue(string sExpress)
        {
            // Parse and then Evaluate run on the one shared analyzer; its variable lookups happen
            // inside Evaluate through express_OnAccidenceAnalysis.
            bool isSuccess = express.Parse(sExpress);
            if (isSuccess)
            {
                bool isEvaluate = false;
                object reValue = express.Evaluate(ref isEvaluate);
                if (isEvaluate)
                {
                    return reValue;
                }
            }
            // Null for either a parse failure or a failed evaluation; ProcessReadData leaves the
            // control unchanged on null.
            return null;
        }

        /// <summary>
        /// Looks up by the node name used as the cache key; returns null when no form is cached
        /// under it or the entry is not a FrmRunTemplate.
        /// </summary>
        public FrmRunTemplate getActiveFrmByName(string NodeName)
        {
            FrmRunTemplate frm = null;
            if (_runForms.ContainsKey(NodeName))
            {
                frm = _runForms[NodeName] as FrmRunTemplate;
            }
            return frm;
        }

        /// <summary>
        /// 返回主界面
        /// </summary>
        /// <param name="frmName"></param>
        public void returnMainPage(string frmName)
        {
            // Keys are copied first because closing a form can remove its entry through
            // frm_Disposed.
            string[] keyarray = _runForms.Keys.ToArray();
            foreach (string key in keyarray)
            {
                // Forms named exactly "Main" are left alone. Forms named "auto" in any letter case
                // are only hidden, so they stay alive and cached. Every other form is closed.
                if (_runForms[key].Name != "Main")
                {
                    if (_runForms[key].Name.ToUpper() == "AUTO")
                    {
                        _runForms[key].Hide();
                    }
                    else
                    {
                        _runForms[key].Close();
                    }
                }
            }
        }
    }
}
