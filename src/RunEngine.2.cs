/*
 * Runs a configured project at runtime: it loads the project tree from the folder's single .mprj
 * file, resets the data-source pool, hands the device XML to Equips.Factory and starts reading on
 * a background thread. Simulation builds a FrmRunTemplate by cloning the components of a designer
 * form XML, and SimulationDLL builds one from an extension assembly. Both store the form in
 * _runForms, bind configured actions through emitted event handlers and show it the way
 * FormShowType asks. Each reading callback posts two updates to every visible form that has
 * actions. The first copies data values or evaluated expressions into control properties; the
 * second derives pipe path states from valve states. Both updates cache their control and path
 * lists in the form's Tag dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;
using System.IO;
using System.ComponentModel.Design;

using Zenrolor.Basic;
using Zenrolor.Gui.Workbench;
using Zenrolor.Controls.Base;
using Zenrolor.Equips;
using Zenrolor.Core.Service;
using System.Reflection.Emit;
using System.Reflection;
using ICSharpCode.Core;

namespace Zenrolor.Gui.Common
{
    /// <summary>
    /// Process-wide engine reached through Instance. Init must run first, because it sets
    /// _projectPath, and every form, device and data-source path is built from that folder.
    /// _runForms is shared between the UI calls, the Disposed handler and the reading callback,
    /// which is why changes to it are made under a lock.
    /// </summary>
    public class RunEngine
    {
        #region 私有变量
        /// <summary>
        /// Folder searched for the .mprj file and used as the base of every XML and DLL path. Only
        /// Init sets it.
        /// </summary>
        private string _projectPath = string.Empty;
        /// <summary>
        /// Project tree loaded from the .mprj. It stays null until a Reload finds the project file,
        /// and GetProjectDataSourceFile returns an empty string while it is null.
        /// </summary>
        private TreeView _tree = null;
        /// <summary>
        /// Open runtime forms, keyed by tree node Name (Simulation) or by DLL name (SimulationDLL).
        /// Entries leave through frm_Disposed, through CloseAllForms, or when a lookup finds the
        /// form already disposed.
        /// </summary>
        private Dictionary<string, Form> _runForms = new Dictionary<string, Form>();
        /// <summary>
        /// True once a device file was found and reading was started. The next Reload uses it to
        /// stop the previous reading before configuring the factory again.
        /// </summary>
        private bool _isLoad = false;

        /// <summary>
        /// Exposes the flag passed to Init. BindEvent reads it when it binds a FrmRunTemplate.
        /// </summary>
        public bool IsControlPruview
        {
            get { return _isControlPruview; }
        }
        private bool _isControlPruview = false;
        #endregion

        #region 公开方法
        /// <summary>
        /// Only Instance can call this. It creates the expression analyzer used by ExpressValue and
        /// wires its two callbacks: variable names are resolved to live equipment data, and
        /// function names are mapped to Math functions.
        /// </summary>
        private RunEngine()
        {
            express = new AccidenceAnalyzer();
            express.OnAccidenceAnalysis += new AccidenceAnalyzer.AccidenceAnalysis(express_OnAccidenceAnalysis);
            express.OnCallBack += new AccidenceAnalyzer.CallBack(express_OnCallBack);
        }

        private static RunEngine _instance = null;
        private AccidenceAnalyzer express;

        /// <summary>
        /// Creates the engine on the first get and returns that same object on every later get.
        /// </summary>
        public static RunEngine Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RunEngine();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns the tree from the latest Reload that found a project file. Each such Reload
        /// replaces it with a new TreeView.
        /// </summary>
        public TreeView Tree
        {
            get
            {
                return this._tree;
            }
        }

        /// <summary>
        /// Same as the four-argument Init with isResetDataSource set to true, so the data-source
        /// pool is refreshed.
        /// </summary>
        public bool Init(string projectPath, bool isAutoRun, bool isControlPurview)
        {
            return Init(projectPath, isAutoRun, isControlPurview, true);
        }
        /// <summary>
        /// Stores the folder and the purview flag before Reload runs, because Reload and later
        /// Simulation calls build every path from _projectPath. The result is Reload's result.
        /// </summary>
        public bool Init(string projectPath, bool isAutoRun, bool isControlPurview, bool isResetDataSource)
        {
            LoggingService<RunEngine>.Debug("运行引擎初始化...");
            _projectPath = projectPath;
            _isControlPruview = isControlPurview;
            return Reload(isAutoRun, isResetDataSource);
        }

        /// <summary>
        /// Returns false and touches no factory or action state when the folder does not hold
        /// exactly one .mprj. Otherwise it rebuilds the tree, optionally refreshes the data-source
        /// pool, sets RunSchema paths, restarts device reading if a device file exists, initialises
        /// runtime actions and returns true. Directory.GetFiles throws if the folder does not
        /// exist.
        /// </summary>
        public bool Reload(bool isAutoRun, bool isResetDataSource)
        {
            LoggingService<RunEngine>.Info("工程文件路径：" + _projectPath);
            string projectName = string.Empty;
            // Only the top folder is searched. Two .mprj files are handled the same as none:
            // projectName stays empty and the fallback branch runs.
            string[] files = Directory.GetFiles(_projectPath, "*.mprj", SearchOption.TopDirectoryOnly);
            if (files != null && files.Length == 1)
            {
                projectName = files[0];
            }

            if (!string.IsNullOrWhiteSpace(projectName))
            {
                // A new TreeView is built on each successful reload, so Tree always reflects the
                // current file content.
                _tree = new TreeView();
                TreeViewHelper.LoadFromXml(_tree, projectName);

                #region 初始化数据源
                if (isResetDataSource)
                {
                    // Must run after _tree is assigned, because GetProjectDataSourceFile finds the
                    // data-source node in _tree.
                    ResetProjectDataSourceFactory();
                }
                #endregion

            }
            else
            {
                LoggingService<RunEngine>.Error("缺少工程文件(mprj)...让系统以超级用户方式运行...");
                // Without a project file the user GUID, name and role GUID are all set to "-99",
                // and the method returns false before RunSchema, Factory or the action service are
                // touched.
                UserInfo.Instance.UserGUID = "-99";
                UserInfo.Instance.UserName = "-99";
                UserInfo.Instance.RoleGUID = "-99";
                return false;
            }

            // The root node's Tag is used as the wizard name. It selects the EventConfig subfolder
            // and is passed to the factory and the action service. For example, a Tag of "W1"
            // gives StartupPath\Data\EventConfig\W1.
            string projectWizardName = _tree.Nodes[0].Tag as string;
            RunSchema.Instance.ProjectPath = _projectPath;
            RunSchema.Instance.EventConfigPath = Path.Combine(Application.StartupPath, "Data", "EventConfig", projectWizardName);

            // The running read is stopped before the factory's config file and callbacks are
            // replaced below, so the old configuration is not read alongside the new one.
            if (_isLoad)
            {
                Factory.Instance.AllReadStop();
                _isLoad = false;
            }


            // The device file is the first node named nodeDevice, taken as its root-less tree path
            // under _projectPath plus ".xml". If there is no such node, deviceFile stays empty.
            string deviceFile = string.Empty;
            TreeNode deviceNode = TreeViewHelper.GetFirstNodeByNodeName(_tree, "nodeDevice");
            if (deviceNode != null)
            {
                deviceFile = Path.Combine(_projectPath,
                       TreeViewHelper.GetPathNoRoot(deviceNode))
                       + ".xml";
            }

            // When the file is missing, reading is not started and _isLoad stays false. Forms can
            // still be opened, but OnReadData will not be called for them.
            if (File.Exists(deviceFile))
            {
                Factory.Instance.ProjectWizardName = projectWizardName;
                Factory.Instance.ConfigFile = deviceFile;
                // Both callbacks are registered before reading starts, so the first readings
                // already reach OnReadData.
                Factory.Instance.SetMinHZReadDataEvent(OnReadData);
                Factory.Instance.SetAllExceptEvent(OnExceptData);

                // AllReadStart runs on its own thread, so Reload returns without waiting for it.
                // _isLoad is set right away, not when reading actually begins.
                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    Factory.Instance.AllReadStart();
                })).Start();

                _isLoad = true;
            }

            // Runs whenever a project file was found, with or without a device file.
            Zenrolor.ActionService.Service.Instance.IniRuntimeAction(projectWizardName, isAutoRun);
            return true;
        }

        /// <summary>
        /// Returns the first node named nodeDevice's sibling in role, nodeDataSource, mapped to
        /// "&lt;_projectPath&gt;\&lt;root-less path&gt;.xml", or an empty string when no tree has
        /// been loaded yet. The file's existence is not checked here.
        /// </summary>
        private string GetProjectDataSourceFile()
        {
            string projectDataSourcePath = string.Empty;
            if (_tree != null)
            {
                #region 获取工程数据源文件
                TreeNode datasourceNode = TreeViewHelper.GetFirstNodeByNodeName(_tree, "nodeDataSource");
                projectDataSourcePath = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(datasourceNode)) + ".xml";
                #endregion
                return projectDataSourcePath;
            }
            else
            {
                LoggingService<RunEngine>.Debug("获取工程数据源文件失败，原因：工程面板未初始化!");
                return string.Empty;
            }
        }

        //重置项目所用数据源池
        private void ResetProjectDataSourceFactory(params CallBackDelegate[] callBack)
        {
            // An empty path, meaning no tree, skips the refresh. Reload calls this with no
            // callbacks, so callBack is then an empty array passed on unchanged.
            string projectDataSourcePath = GetProjectDataSourceFile();
            if (!string.IsNullOrEmpty(projectDataSourcePath))
            {
                //从新获取工程数据源
                DataSourceFactory.Instance.RefreshDataFromFile(projectDataSourcePath, callBack);
            }
        }
        /// <summary>
        /// Opens the form described by the node's XML file, or reuses one already open. It looks
        /// first in _runForms, then among the workbench views keyed by file name, and only then
        /// clones a new form from a temporary designer host. Every exception is caught and logged,
        /// and in that case no form is shown.
        /// </summary>
        public void Simulation(TreeNode node, FormShowType showType, params object[] prams)
        {
            // Temporary designer host loaded from the XML. It is disposed after cloning, or in the
            // catch block if cloning fails.
            IDisposable tempForm = null;
            try
            {
                // Only logs. Forms still open when no device reading is running; they just receive
                // no data updates.
                if (!_isLoad)
                {
                    LoggingService<RunEngine>.Debug("运行引擎未初始化，或组态工程缺少设备文件...");
                }

                // This is a static WinForms switch, so it stays off for the whole process after
                // this call.
                Control.CheckForIllegalCrossThreadCalls = false;

                // Uses the same mapping as the device file: _projectPath, the node's root-less
                // path, then ".xml".
                string path = Path.Combine(_projectPath, TreeViewHelper.GetPathNoRoot(node)) + ".xml";

                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    FrmRunTemplate frm = null;

                    #region 判断是否已经运行
                    // A disposed form left under this key is dropped, so the code below builds a
                    // fresh one instead of showing a dead form.
                    if (_runForms.ContainsKey(node.Name))
                    {
                        if (_runForms[node.Name].IsDisposed)
                        {
                            lock (_runForms) _runForms.Remove(node.Name);
                        }
                    }
                    #endregion

                    if (!_runForms.ContainsKey(node.Name))
                    {
                        // The keys are copied to an array first so disposed views can be removed
                        // from the dictionary while looping over it.
                        string[] keys = WorkbenchSingleton.Workbench.ViewContentDic.Keys.ToArray();
                        foreach (string key in keys)
                        {
                            FrmRunTemplate motherForm = WorkbenchSingleton.Workbench.ViewContentDic[key] as FrmRunTemplate;
                            if (motherForm.IsDisposed)
                            {
                                WorkbenchSingleton.Workbench.ViewContentDic.Remove(key);
                            }
                        }

                        // Workbench views are keyed by the XML file name without extension. An
                        // existing live view with that name is reused and is not added to
                        // _runForms.
                        if (!WorkbenchSingleton.Workbench.ViewContentDic.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                        {
                            // Maps component names to descriptors. CopyComponent reads a
                            // descriptor's Properties list and FindParentControl reads its
                            // ParentName.
                            Dictionary<string, ObjectDescriptor> dic = XmlHandler.ParseFormXml(path);
                            //打开(创建)一个Form文件
                            HostSurfaceManager hsm = ZenrolorServiceManager.Instance.HostSurfaceManager;
                            // Loading fills basicHostLoader.mComponents. Element 0 is treated as
                            // the form, and the rest are its controls and components in load
                            // order.
                            tempForm = hsm.LoadNewHost(path);
                            List<IComponent> com = hsm.basicHostLoader.mComponents;
                            frm = new FrmRunTemplate();

                            //克隆控件,先设置Form属性
                            if (com.Count > 0)
                            {
                                // Form-level fields and listed properties are copied onto the new
                                // FrmRunTemplate. TitleName takes the copied Text.
                                frm = CopyComponent(dic, com[0], frm) as FrmRunTemplate;
                                frm.TitleName = frm.Text;
                            }

                            //克隆控件
                            for (int i = 1; i < com.Count; i++)
                            {
                                //第一个控件为Form控件 
                                Type type = com[i].GetType();

                                // Each component is rebuilt through its type's parameterless
                                // constructor and then filled by CopyComponent. A type without
                                // such a constructor throws, which the outer catch logs, and the
                                // form is not opened.
                                Component obj = Activator.CreateInstance(type) as Component;
                                obj = CopyComponent(dic, com[i] as IComponent, obj as Component);

                                string componentName = GetComponentName(com[i]);

                                // A control is nested under the control whose site name equals its
                                // descriptor's ParentName, searched among controls already added.
                                // Otherwise it goes directly onto the form. A parent must
                                // therefore appear earlier in the component list than its
                                // children.
                                if (obj is Control)
                                {
                                    Control parentControl = FindParentControl(dic, frm, obj as Control);
                                    if (parentControl == null)
                                    {
                                        frm.Controls.Add(obj as Control);
                                    }
                                    else
                                    {
                                        parentControl.Controls.Add(obj as Control);
                                    }
                                }
                                else
                                {
                                    // Adding to a container gives the component a new site, so its
                                    // name is saved first and written back afterwards.
                                    string objName = obj.Site.Name;
                                    frm.Container.Add(obj as IComponent);
                                    obj.Site.Name = objName;
                                }

                                //绑定事件
                                BindEvent(obj);
                            }

                            //移除新建文件的所有元素
                            tempForm.Dispose();

                            GC.Collect();

                            //绑定事件
                            BindEvent(frm);

                            //绑定关闭事件来释放所有资源
                            frm.Disposed += new EventHandler(frm_Disposed);
                            // frm_Disposed removes entries by the form's Name, so automatic
                            // removal applies when that Name equals this node's Name.
                            lock (_runForms) _runForms.Add(node.Name, frm);
                        }
                        else
                        {
                            // Reuses the workbench view found under the file name. It is not
                            // recorded in _runForms.
                            frm = WorkbenchSingleton.Workbench.ViewContentDic[Path.GetFileNameWithoutExtension(path)] as FrmRunTemplate;
                        }

                    }
                    else
                    {
                        // An already open form is reused as it is. Only the show step and the
                        // parameter refresh below run again.
                        frm = _runForms[node.Name] as FrmRunTemplate;
                    }

                    // ShowInDialog calls the non-modal Show. ShowModelessInDialog calls ShowDialog
                    // owned by the workbench, which blocks until the form closes.
                    switch (showType)
                    {
                        case FormShowType.ShowInDockedWorkbench:
                            WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(path), frm);
                            break;
                        case FormShowType.ShowInDialog:
                            frm.Show();
                            break;
                        case FormShowType.ShowModelessInDialog:
                            frm.ShowDialog(WorkbenchSingleton.Workbench as Form);
                            break;
                        case FormShowType.ShowOtherScreen:
                            // With more than one screen, the form is shown borderless and
                            // maximized at the working-area origin of each non-primary screen in
                            // turn, so with several secondary screens it ends up on the last one.
                            // With a single screen it falls back to the docked view.
                            Screen[] arrayScreen = Screen.AllScreens;
                            if (arrayScreen.Length > 1)
                            {
                                foreach (Screen screen in arrayScreen)
                                {
                                    if (!screen.Primary)
                                    {
                                        frm.ShowInTaskbar = false;
                                        frm.Show();
                                        frm.Left = screen.WorkingArea.Location.X;
                                        frm.Top = screen.WorkingArea.Location.Y;
                                        frm.WindowState = FormWindowState.Maximized;
                                        frm.FormBorderStyle = FormBorderStyle.None;
                                    }
                                }
                            }
                            else
                            {
                                WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(path), frm);
                            }
                            break;
                        case FormShowType.ShowHidden:
                            // Shown as a floating docked view under the file name.
                            WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(path), frm, Zenrolor.Docking.DockState.Float);
                            break;
                        default:
                            break;
                    }
                    // Parameters are applied to new and reused forms alike. For
                    // ShowModelessInDialog this runs only after the modal dialog has closed.
                    if (prams != null && prams.Length > 0)
                    {
                        frm.RefreshParameter(prams);
                    }
                }
            }
            catch (Exception ex)
            {
                // The temporary host is released here when the failure happened before the normal
                // Dispose call.
                if (tempForm != null) tempForm.Dispose();
                LoggingService<RunEngine>.Error(ex.Message);
                LoggingService<RunEngine>.Error(ex.StackTrace);
            }

        }

        /// <summary>
        /// Opens a form built from "&lt;_projectPath&gt;\extend\&lt;dllFileName&gt;.dll". It needs
        /// a type "&lt;dllFileName&gt;.App", whose public FormName field supplies the title, and a
        /// type "&lt;dllFileName&gt;.MainForm" that is a UserControl. Both the _runForms key and
        /// the form Name are dllFileName, so frm_Disposed removes the entry when the form is
        /// disposed.
        /// </summary>
        public void SimulationDLL(string dllFileName, FormShowType showType, params object[] prams)
        {
            try
            {
                if (!_isLoad)
                {
                    LoggingService<RunEngine>.Debug("运行引擎未初始化，或组态工程缺少设备文件...");
                }

                Control.CheckForIllegalCrossThreadCalls = false;

                // Built by string concatenation, so the path is never empty. For example, "Report"
                // gives "<_projectPath>\extend\Report.dll".
                string path = _projectPath + "\\extend\\" + dllFileName + ".dll";

                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    FrmRunTemplate frm = null;

                    #region 判断是否已经运行
                    // As in Simulation, a disposed form stored under the key is dropped so a new
                    // one is built.
                    if (_runForms.ContainsKey(dllFileName))
                    {
                        if (_runForms[dllFileName].IsDisposed)
                        {
                            lock (_runForms) _runForms.Remove(dllFileName);
                        }
                    }
                    #endregion

                    if (!_runForms.ContainsKey(dllFileName))
                    {
                        // Disposed workbench views are pruned over a copied key array, the same
                        // way Simulation does it.
                        string[] keys = WorkbenchSingleton.Workbench.ViewContentDic.Keys.ToArray();
                        foreach (string key in keys)
                        {
                            FrmRunTemplate motherForm = WorkbenchSingleton.Workbench.ViewContentDic[key] as FrmRunTemplate;
                            if (motherForm.IsDisposed)
                            {
                                WorkbenchSingleton.Workbench.ViewContentDic.Remove(key);
                            }
                        }

                        // The Name is set to the key so frm_Disposed can find this entry later.
                        frm = new FrmRunTemplate();
                        frm.Name = dllFileName;

                        // The assembly is loaded from the file each time a new form has to be
                        // built.
                        Assembly assembly = Assembly.LoadFrom(path);

                        // If the assembly has no such type, GetType returns null and the next line
                        // throws. The catch below logs it and no form is shown.
                        Type DataType = assembly.GetType(dllFileName + ".App");
                        if (DataType.IsClass)
                        {
                            var blog = Activator.CreateInstance(DataType);
                            // Only public fields are searched. The first field named FormName sets
                            // both Text and TitleName through ToString.
                            FieldInfo[] finfos = DataType.GetFields();
                            for (int i = 0; i < finfos.Length; i++)
                            {
                                if (finfos[i].Name == "FormName")
                                {
                                    frm.Text = finfos[i].GetValue(blog).ToString();
                                    frm.TitleName = finfos[i].GetValue(blog).ToString();
                                    break;
                                }
                            }
                        }

                        Type MainFormType = assembly.GetType(dllFileName + ".MainForm");
                        // The MainForm instance fills the whole form. The cast throws if MainForm
                        // is not a UserControl.
                        UserControl uc = (UserControl)Activator.CreateInstance(MainFormType);
                        uc.Dock = DockStyle.Fill;
                        frm.Controls.Add(uc);

                        GC.Collect();

                        //绑定事件
                        BindEvent(frm);

                        //绑定关闭事件来释放所有资源
                        frm.Disposed += new EventHandler(frm_Disposed);
                        // Added under the lock because OnReadData snapshots the dictionary from
                        // another thread.
                        lock (_runForms) _runForms.Add(dllFileName, frm);
                    }
                    else
                    {
                        frm = _runForms[dllFileName] as FrmRunTemplate;
                    }

                    switch (showType)
                    {
                        case FormShowType.ShowInDockedWorkbench:
                            // For a DLL path, Path.GetFileNameWithoutExtension gives dllFileName
                            // again, so all three workbench calls below use the same view key.
                            WorkbenchSingleton.Workbench.ShowView(dllFileName, frm);
                            break;
                        case FormShowType.ShowInDialog:
                            frm.Show();
                            break;
                        case FormShowType.ShowModelessInDialog:
                            frm.ShowDialog(WorkbenchSingleton.Workbench as Form);
                            break;
                        case FormShowType.ShowOtherScreen:
                            Screen[] arrayScreen = Screen.AllScreens;
                            if (arrayScreen.Length > 1)
                            {
                                foreach (Screen screen in arrayScreen)
                                {
                                    if (!screen.Primary)
                                    {
                                        frm.ShowInTaskbar = false;
                                        frm.Show();
                                        frm.Left = screen.WorkingArea.Location.X;
                                        frm.Top = screen.WorkingArea.Location.Y;
                                        frm.WindowState = FormWindowState.Maximized;
                                        frm.FormBorderStyle = FormBorderStyle.None;
                                    }
                                }
                            }
                            else
                            {
                                WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(path), frm);
                            }
                            break;
                        case FormShowType.ShowHidden:
                            WorkbenchSingleton.Workbench.ShowView(Path.GetFileNameWithoutExtension(path), frm, Zenrolor.Docking.DockState.Float);
                            break;
                        default:
                            break;
                    }
                    if (prams != null && prams.Length > 0)
                    {
                        frm.RefreshParameter(prams);
                    }
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace are logged. A failure partway through leaves any
                // half-built form unshown and unrecorded.
                LoggingService<RunEngine>.Error(ex.Message);
                LoggingService<RunEngine>.Error(ex.StackTrace);
            }

        }
        #endregion

        #region 私有方法

        /// <summary>
        /// Flattens the form's control tree depth-first, with each parent before its children. The
        /// form itself is not included.
        /// </summary>
        private static Control[] GetAllControlsByForm(Form frm)
        {
            List<Control> controlList = new List<Control>();
            GetAllControlsByParentControl(controlList, frm);
            return controlList.ToArray();
        }

        /// <summary>
        /// Recursion on Controls. A control with no children ends that branch.
        /// </summary>
        private static void GetAllControlsByParentControl(List<Control> controlList, Control parentControl)
        {
            foreach (Control c in parentControl.Controls)
            {
                controlList.Add(c);
                GetAllControlsByParentControl(controlList, c);
            }
        }

        /// <summary>
        /// Searches top's subtree depth-first and returns the first control whose site name equals
        /// c's descriptor ParentName, checking a child's descendants before the child itself. top
        /// is never compared itself, so a ParentName naming the form returns null and the caller
        /// adds c to the form. A name missing from dic throws KeyNotFoundException.
        /// </summary>
        private static Control FindParentControl(Dictionary<string, ObjectDescriptor> dic, Control top, Control c)
        {
            string cName = GetComponentName(c);
            foreach (Control child in top.Controls)
            {
                Control parent = FindParentControl(dic, child, c);
                if (parent != null)
                {
                    return parent;
                }
                else
                {
                    if (child.Site != null && child.Site.Name == dic[cName].ParentName)
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies a component into destination and returns destination. It copies the site name,
        /// all public fields, and only those properties listed in the source's descriptor.
        /// Read-write properties are assigned; read-only IList properties have their items cloned
        /// one by one. A field whose copy throws is skipped silently.
        /// </summary>
        private static Component CopyComponent(Dictionary<string, ObjectDescriptor> dic, IComponent source, IComponent destination)
        {
            //获取Form可用的控件
            Type type = source.GetType();

            Component temp = destination as Component;
            // A destination without a site gets one from a new IDEContainer built on the source's
            // designer host, so that Site.Name can hold the source's name.
            if (source.Site != null)
            {
                if (temp.Site == null)
                {
                    temp.Site = new IDEContainer(source.Site.GetService(typeof(IDesignerHost)) as IDesignerHost)
                        .CreateSite(temp);
                    temp.Site.Name = source.Site.Name;
                }
                else
                {
                    temp.Site.Name = source.Site.Name;
                }
            }


            //获取控件属性的名称
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(source);
            PropertyInfo[] propertys = type.GetProperties();
            FieldInfo[] fields = type.GetFields();

            //克隆公共字段
            foreach (FieldInfo f in fields)
            {
                try
                {
                    // A field named isRuntime is always set to true, whatever the source holds.
                    if (f.Name == "isRuntime")
                    {
                        f.SetValue(temp, true);
                    }
                    else
                    {
                        // Field values are copied as they are, so reference-type fields end up
                        // shared between the design copy and the runtime copy.
                        f.SetValue(temp, f.GetValue(source));
                    }
                }
                catch { }
            }

            //克隆组态属性
            string cName = GetComponentName(source);
            // A component with no descriptor gets only its fields and site name copied.
            if (dic.ContainsKey(cName))
            {
                List<string> properPropertyNames = dic[cName].Properties;
                foreach (PropertyInfo property in propertys)
                {
                    // The value is read through TypeDescriptor and written through reflection, so
                    // reference values are shared, not cloned.
                    if (property.CanRead && property.CanWrite && properPropertyNames.Contains(property.Name))
                    {
                        PropertyDescriptor pd = properties[property.Name];
                        property.SetValue(temp, pd.GetValue(source), null);
                    }
                    else if (property.CanRead && properPropertyNames.Contains(property.Name)
                         && typeof(System.Collections.IList).IsAssignableFrom(property.PropertyType))//判断是否是IColleciton
                    {
                        // Read-only list property: the items are copied into an array first. Each
                        // item of a public type is rebuilt through its parameterless constructor,
                        // copied recursively, appended to the destination's own list and given its
                        // events. Items of non-public types are skipped.
                        PropertyDescriptor pd = properties[property.Name];

                        System.Collections.IList sourceValue = pd.GetValue(source) as System.Collections.IList;
                        System.Collections.IList destionationValue = property.GetValue(temp, null) as System.Collections.IList;
                        object[] objs = new object[sourceValue.Count];
                        sourceValue.CopyTo(objs, 0);

                        foreach (object obj in objs)
                        {
                            if (obj.GetType().IsPublic)
                            {
                                object obj1 = Activator.CreateInstance(obj.GetType());
                                obj1 = CopyComponent(dic, obj as Component, obj1 as Component);
                                destionationValue.Add(obj1);
                                BindEvent(obj1 as Component);
                            }
                        }

                    }
                }

            }

            return temp;
        }

        /// <summary>
        /// Uses the site name when it has one; otherwise it parses ToString. For example, "label1
        /// [System.Windows.Forms.Label]" gives "label1", "Item {abc}" gives "abc", and text with no
        /// bracket after position 0 is returned whole.
        /// </summary>
        private static string GetComponentName(IComponent source)
        {
            if (source.Site != null
                && !string.IsNullOrEmpty(source.Site.Name))
            {
                return source.Site.Name;
            }
            else
            {
                string tempStr = source.ToString();
                string controlName = string.Empty;
                if (tempStr.IndexOf("[") > 0)
                {
                    // The cut ends one character before "[", which drops the space that separates
                    // the name from the bracket. Trim removes any spaces still left.
                    controlName = tempStr.Substring(0, tempStr.IndexOf("[") - 1).Trim();
                }
                else if (tempStr.IndexOf("{") > 0)
                {
                    // Takes the text between the first "{" and the first "}".
                    controlName = tempStr.Substring(tempStr.IndexOf("{") + 1, tempStr.IndexOf("}") - tempStr.IndexOf("{") - 1).Trim();
                }
                else
                {
                    controlName = tempStr;
                }
                return controlName;
            }
        }

        /// <summary>
        /// Looks up the component's short type name in EventXmlDoc. For each configured property
        /// whose value is a non-empty List&lt;DesignAction&gt;, it attaches to the event named by
        /// ControlPropertyName a dynamically emitted handler that forwards to
        /// MCEventHandler.ExecuteAction. Each call adds new handlers, so binding the same component
        /// twice attaches the actions twice.
        /// </summary>
        private static void BindEvent(Component o)
        {
            string dialogName = o.GetType().Name;
            // Matched by GetType().Name, so types with the same name in different namespaces share
            // one configuration entry.
            XmlNode typeNode = PublicConfig.Instance.EventXmlDoc.SelectSingleNode("Components/Component[@Name=\"" + dialogName + "\"]");

            if (typeNode != null)
            {
                XmlNodeList nodeList = typeNode.SelectNodes("Propertys/Property");

                foreach (XmlNode node in nodeList)
                {
                    // The Name attribute must exist; if it is missing, reading .Value throws. A
                    // property the type lacks is skipped.
                    PropertyInfo p = o.GetType().GetProperty(node.Attributes["Name"].Value);

                    if (p == null)
                    {
                        continue;
                    }

                    object pv = p.GetValue(o, null);

                    if (pv != null)
                    {
                        // A property value that is not a List<DesignAction> counts as having no
                        // actions.
                        List<DesignAction> list = pv as List<DesignAction>;

                        if (list == null || list.Count == 0)
                            continue;
                        else
                        {
                            if (node.Attributes["ControlPropertyName"] != null)
                            {
                                string predicateName = node.Attributes["ControlPropertyName"].Value;

                                if (!string.IsNullOrEmpty(predicateName))
                                {
                                    EventInfo ei = o.GetType().GetEvent(predicateName);
                                    if (ei != null)
                                    {
                                        // Matches FrmRunTemplate exactly, not its subclasses.
                                        // MCPurview is assigned only when the engine flag is
                                        // false, and then it receives that false value.
                                        if (o.GetType() == typeof(FrmRunTemplate))
                                        {
                                            if (!RunEngine.Instance.IsControlPruview)
                                            {
                                                (o as FrmRunTemplate).MCPurview = RunEngine.Instance.IsControlPruview;
                                            }
                                        }

                                        // Each bound event gets its own MCEventHandler, holding
                                        // the component and its action list.
                                        MCEventHandler controlEventHandler =
                                                new MCEventHandler(o, pv);
                                        #region Emit
                                        // The emitted method copies the parameter and return types
                                        // of the delegate's Invoke, so it fits whatever delegate
                                        // type the event uses.
                                        Type DelegateType = ei.EventHandlerType;

                                        // 获取事件处理器签名
                                        MethodInfo InvokeMethod = DelegateType.GetMethod("Invoke");

                                        if (InvokeMethod != null)
                                        {
                                            ParameterInfo[] parameters = InvokeMethod.GetParameters();

                                            // 生成事件处理器签名
                                            Type[] paramTypes = new Type[parameters.Length];

                                            for (int i = 0; i < parameters.Length; i++)
                                            {
                                                paramTypes[i] = parameters[i].ParameterType;
                                            }

                                            // 构造动态类型
                                            AssemblyName DynamicAssemblyName = new AssemblyName();
                                            // Every bound event gets its own collectible dynamic
                                            // assembly, module and type, named with fresh GUIDs,
                                            // so repeated bindings never clash on names.
                                            DynamicAssemblyName.Name = "DynamicTypes" + Guid.NewGuid().ToString();


                                            // 创建新的程序集和模块
                                            AssemblyBuilder DynamicAssembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
                                                DynamicAssemblyName, AssemblyBuilderAccess.RunAndCollect);

                                            ModuleBuilder DynamicModule = DynamicAssembly.DefineDynamicModule(
                                                DynamicAssemblyName.Name);

                                            // 构造新类
                                            string dynamicHandlertypeName = "Handler" + Guid.NewGuid().ToString();

                                            TypeBuilder DynamicType = DynamicModule.DefineType(
                                                dynamicHandlertypeName, TypeAttributes.Public);

                                            // 添加事件处理器方法
                                            string DynamicMethodName = "DynamicHandler_" + Guid.NewGuid().ToString();

                                            MethodBuilder DynamicMethod = DynamicType.DefineMethod(
                                                DynamicMethodName, MethodAttributes.Public,
                                                InvokeMethod.ReturnType, paramTypes);

                                            // The field is static, but each event has its own
                                            // emitted type, so every handler still has its own
                                            // MCEventHandler.
                                            FieldBuilder handlerField = DynamicType.DefineField(
                                                "controlEventHandler", typeof(MCEventHandler), FieldAttributes.Public | FieldAttributes.Static);

                                            ILGenerator generator = DynamicMethod.GetILGenerator();

                                            #region 生成方法体IL代码

                                            // The IL pushes the stored handler as the call target,
                                            // then Ldarg_1, which is the delegate's first
                                            // parameter because argument 0 of this instance method
                                            // is the emitted object, then the event name, and
                                            // calls ExecuteAction. For Click(sender, e) that call
                                            // receives sender and "Click"; e is not passed on.
                                            generator.Emit(OpCodes.Ldsfld, handlerField);

                                            generator.Emit(OpCodes.Ldarg_1);

                                            generator.Emit(OpCodes.Ldstr, predicateName);

                                            generator.EmitCall(OpCodes.Call, controlEventHandler.GetType().GetMethod("ExecuteAction"), null);

                                            generator.Emit(OpCodes.Ret);

                                            #endregion

                                            // The static field is filled after the type is created
                                            // and before the delegate is subscribed, so the event
                                            // can never fire while the handler is null.
                                            Type dynamicType = DynamicType.CreateType();
                                            dynamicType.GetField("controlEventHandler").SetValue(null, controlEventHandler);

                                            // 创建动态处理器实例
                                            object dynamicHandlerInstance = Activator.CreateInstance(dynamicType);

                                            // 构造对Handler实例方法委托
                                            MethodInfo handlerMethod = dynamicType.GetMethod(DynamicMethodName);

                                            // Binds the emitted method to a new instance of the
                                            // emitted type as a delegate of the event's exact
                                            // type.
                                            Delegate dynamicDelegate = Delegate.CreateDelegate(DelegateType,
                                                dynamicHandlerInstance, handlerMethod);

                                            ei.AddEventHandler(o, dynamicDelegate);
                                        }
                                        #endregion
                                    }
                                }
                            }


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by the factory for each reading, on whatever thread the factory raises it. Forms
        /// that are hidden, and FrmRunTemplates with BHaveAction false, are skipped. For each
        /// remaining form it posts ProcessReadData and then ProcessControlStatus, which run in that
        /// order on the form's UI thread.
        /// </summary>
        private void OnReadData(Object sender, ReadEventArgs e)
        {
            try
            {
#region 数据更新
                Form[] Forms;
                // Values are copied under the lock so Simulation or frm_Disposed can change the
                // dictionary while this loop runs.
                lock (_runForms) Forms = _runForms.Values.ToArray();
                //组态界面通过Form.Tag 存储了其所有的子控件和工艺流程路径
                foreach (Form frm in Forms)
                {
                    if (!frm.Visible)
                    {
                        continue;
                    }

                    if (frm is FrmRunTemplate)
                    {
                        if (!(frm as FrmRunTemplate).BHaveAction)
                        {
                            continue;
                        }
                    }

                    // Posts only when called off the form's thread. If the reading arrives on the
                    // UI thread itself, this form gets no update.
                    if (frm.InvokeRequired)
                    {
                        //修改组态控件属性，动态更新
                        FormReadDataDelegate tempDelegate = new FormReadDataDelegate(ProcessReadData);
                        //异步执行
                        frm.BeginInvoke(tempDelegate, frm, e);

                        //修改组态管道或阀门的指定路径属性状态
                        FormReadDataDelegate tempDelegate1 = new FormReadDataDelegate(ProcessControlStatus);
                        //异步执行
                        frm.BeginInvoke(tempDelegate1, frm, e);
                    }
                }
#endregion
            }
            catch (System.Exception ex)
            {
                LoggingService<RunEngine>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Sets control properties from a reading. For each visible control whose type is listed in
        /// ActionXmlDoc, each configured property with a non-null value and a ControlPropertyName
        /// attribute supplies a key template. The resolved key is looked up in e.Data; if it is
        /// absent, the key is evaluated as an expression.
        /// </summary>
        private void ProcessReadData(Object sender, ReadEventArgs e)
        {
            Form frm = sender as Form;
            Control[] Controls = null;
            // The flattened control list is cached in Tag on the first update, so controls added
            // to the form later are never updated. A Tag that is not this dictionary is replaced.
            Dictionary<string, object> FormDict = frm.Tag as Dictionary<string, object>;
            if (FormDict == null)
            {
                FormDict = new Dictionary<string, object>();
                Controls = GetAllControlsByForm(frm);
                FormDict.Add("controls", Controls);
                frm.Tag = FormDict;
            }
            else
            {
                Controls = FormDict["controls"] as Control[];
            }


            int len = Controls.Length;

            for (int k = 0; k < len; k++)
            {
                Control c = Controls[k];
                // Hidden controls are skipped only for this reading; the cache still holds them,
                // so they are updated once they become visible.
                if (!c.Visible) continue;
                string controlName = c.GetType().Name;
                XmlNode typeNode = PublicConfig.Instance.ActionXmlDoc.SelectSingleNode("Components/Component[@Name=\"" + controlName + "\"]");
                if (typeNode != null)
                {
                    XmlNodeList nodeList = typeNode.SelectNodes("Propertys/Property");

                    foreach (XmlNode node in nodeList)
                    {
                        PropertyInfo p = c.GetType().GetProperty(node.Attributes["Name"].Value);
                        if (p == null)
                        {
                            continue;
                        }

                        object pv = p.GetValue(c, null);
                        if (pv != null)
                        {
                            if (node.Attributes["ControlPropertyName"] == null)
                            {
                                continue;
                            }
                            PropertyInfo p1 = c.GetType().GetProperty(node.Attributes["ControlPropertyName"].Value);

                            if (p1 != null)
                            {
                                // The property value is a format template. For example, "{0}.Temp"
                                // becomes "B2.Temp" when the schema setting
                                // Par_EquipGroup_CurrEquip is "B2", and "A1.Temp" when there is no
                                // schema or no setting. A template without {0} passes through
                                // unchanged.
                                string key = pv.ToString();
                                //图形实例化后数据源进行表达
                                if (RunSchema.Instance.IsSchemaExists())
                                {
                                    key = string.Format(pv.ToString(), RunSchema.Instance.GetConfigValue<string>("Par_EquipGroup_CurrEquip", "A1"));
                                }
                                else
                                {
                                    key = string.Format(pv.ToString(), "A1");
                                }

                                // A direct key hit is converted to the target property's type. A
                                // conversion or setter failure logs the key and raw value, and the
                                // property keeps its old value.
                                if (e.Data.ContainsKey(key))
                                {
                                    try
                                    {
                                        lock (c)
                                        {
                                            var value = e.Data[key];
                                            p1.SetValue(c, ChangeType(value, p1.PropertyType.UnderlyingSystemType), null);
                                        }
                                    }
                                    catch
                                    {
                                        LoggingService<RunEngine>.Error(key + "=" + e.Data[key]);
                                    }

                                    continue;
                                }
                                else
                                {
                                    try
                                    {
                                        // Keys missing from the reading are evaluated as
                                        // expressions, for example "SQRT(T1)*2". Variables are
                                        // resolved from all equipment data. A parse or evaluation
                                        // failure gives null and nothing is set.
                                        object o = ExpressValue(key);
                                        if (o != null)
                                        {
                                            // Boolean expression results are never assigned to the
                                            // property.
                                            if (!(o is bool))
                                            {
                                                lock (c)
                                                {
                                                    p1.SetValue(c, ChangeType(o, p1.PropertyType.UnderlyingSystemType), null);
                                                }
                                            }
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        LoggingService<RunEngine>.Error(key + ex.Message + "\r\n" + ex.StackTrace);
                                    }

                                    continue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 控制管道或阀门的指定路径属性状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessControlStatus(Object sender, ReadEventArgs e)
        {
            // Recomputes every pipe path of the form from its valves and writes the resulting
            // state to the path's tubes. The path list is built once and cached in Tag under
            // "paths" next to the control list shared with ProcessReadData.
            Form frm = sender as Form;
            if (frm != null)
            {
                DateTime start = DateTime.Now;

                List<IntakePath> routePaths = null;
                Control[] Controls = null;
                Dictionary<string, object> FormDict = frm.Tag as Dictionary<string, object>;
                // There are three cache states: no dictionary, so both lists are built; a
                // dictionary from ProcessReadData without paths, so controls are reused and paths
                // built; or both present. ProcessReadData is posted first, so the first reading
                // usually takes the middle branch.
                if (FormDict == null)
                {
                    FormDict = new Dictionary<string, object>();
                    Controls = GetAllControlsByForm(frm);
                    routePaths = GetPaths(Controls);
                    FormDict.Add("controls", Controls);
                    FormDict.Add("paths", routePaths);
                    frm.Tag = FormDict;
                }
                else if (!FormDict.ContainsKey("paths"))
                {
                    Controls = FormDict["controls"] as Control[];
                    if (Controls == null)
                    {
                        Controls = GetAllControlsByForm(frm);
                        FormDict["controls"] = Controls;
                    }
                    routePaths = GetPaths(Controls);
                    FormDict.Add("paths", routePaths);
                    frm.Tag = FormDict;
                }
                else
                {
                    routePaths = FormDict["paths"] as List<IntakePath>;
                }

                if (routePaths != null)
                {
                    // All statuses are read before any is written. Paths with status 0 are applied
                    // first and those with 1 second, so within one reading a tube shared by a
                    // closed and an open path ends at 1. Statuses other than 0 and 1 are never
                    // applied.
                    int[] status = this.GetPathsStatus(routePaths);
                    for (int i = 0; i < status.Length; i++)
                    {
                        if (status[i] == 0)
                        {
                            SetPathStatus(routePaths[i], status[i]);
                        }
                    }
                    for (int i = 0; i < status.Length; i++)
                    {
                        if (status[i] == 1)
                        {
                            SetPathStatus(routePaths[i], status[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the status equals the last one applied to this path. Otherwise it
        /// writes the value, converted to each tube's property type, to every tube that has a
        /// ControlProperty, and records it in OldStatus.
        /// </summary>
        private void SetPathStatus(IntakePath path, int statusValue)
        {
            if (path.OldStatus == statusValue)
            {
                return;
            }

            foreach (IntakeNode node in path.Tubes)
            {
                if (node.ControlProperty != null)
                {
                    node.ControlProperty.SetValue(node.Ctl, ChangeType(statusValue, node.ControlProperty.PropertyType.UnderlyingSystemType), null);
                }

            }

            path.OldStatus = statusValue;
        }

        /// <summary>
        /// 读取阀门状态并赋值于管道属性
        /// </summary>
        /// <param name="paths"></param>
        private int[] GetPathsStatus(List<IntakePath> paths)
        {
            // One status per path, in the same order as paths, so the indexes match routePaths in
            // ProcessControlStatus.
            List<int> status = new List<int>();
            for (int i = 0; i < paths.Count; i++)
            {
                status.Add(GetPathStatus(paths[i]));
            }
            return status.ToArray();
        }

        /// <summary>
        /// Reads the valves in order, converting each readable valve property to int, and stops at
        /// the first 0. The result is the last value read: valves 1,1,0,1 give 0, and valves 1,2
        /// give 2. A path without readable valves gives 0, and so does a value int.TryParse cannot
        /// parse, which also ends the scan.
        /// </summary>
        private int GetPathStatus(IntakePath path)
        {
            int valveStatus = 0;

            foreach (IntakeNode node in path.Valves)
            {
                if (node.ControlProperty != null)
                {
                    object obj = node.ControlProperty.GetValue(node.Ctl, null);
                    obj = ChangeType(obj, typeof(int));

                    int.TryParse(obj.ToString(), out valveStatus);

                    if (valveStatus == 0)
                    {
                        break;
                    }
                }

            }
            return valveStatus;
        }

        /// <summary>
        /// 获取管道路径
        /// </summary>
        /// <param name="controls"></param>
        /// <returns></returns>
        private List<IntakePath> GetPaths(Control[] controls)
        {
            // Keeps controls whose direct base type has the IntakeControl full name; deeper
            // subclasses are not kept. They are keyed by Name, so two controls with the same Name
            // make Add throw.
            Dictionary<string, Control> ctlList = new Dictionary<string, Control>();

            foreach (Control c in controls)
            {
                if (c.GetType().BaseType.FullName == "Zenrolor.Controls.Intake.IntakeControl")
                {
                    ctlList.Add(c.Name, c);
                }
            }
            List<IntakePath> paths = GetPaths(ctlList);

            return paths;
        }

        /// <summary>
        /// Builds every path from each root through GetPath, then adjusts each path. A tube link
        /// ending in 平 or 侧 that names a valve in the same path switches that valve to reading
        /// ASideStatus or BSideStatus. A path with more than one tube whose last tube has no
        /// outgoing link gets that tube's ControlProperty from the LinkControl entry in
        /// PropertyXmlDoc.
        /// </summary>
        private List<IntakePath> GetPaths(Dictionary<string, Control> ctlList)
        {
            // Roots are the controls that no link property points to.
            Dictionary<string, Control> roots = GetRoots(ctlList);
            List<IntakePath> paths = new List<IntakePath>();
            List<IntakePath> rootPaths = null;
            IntakePath currentPath = null;
            foreach (string key in roots.Keys)
            {
                // Each root starts one path. GetPath appends a copy for every extra branch it
                // meets, so all paths reachable from this root end up in rootPaths.
                rootPaths = new List<IntakePath>();
                IntakeNode rootNode = new IntakeNode(roots[key]);
                currentPath = new IntakePath();
                rootPaths.Add(currentPath);
                GetPath(rootNode, currentPath, rootPaths, ctlList);
                paths.AddRange(rootPaths);
            }

            foreach (IntakePath path in paths)
            {
                #region 表情数据绑定
                //(1)结束条件[无节点引用]
                foreach (IntakeNode node in path.Tubes)
                {
                    if (node.LinkProperty != null)
                    {
                        object linkObj = node.LinkProperty.GetValue(node.Ctl, null);
                        string linkCtlName = linkObj as string;
                        if (!string.IsNullOrEmpty(linkCtlName))
                        {
                            string linkCtlName1 = linkCtlName;
                            // Contains looks for the character anywhere, but only the last
                            // character is removed to get the control name. For example, "V1平"
                            // gives "V1", and valve V1 then reads ASideStatus; "V1侧" makes it read
                            // BSideStatus.
                            if (linkCtlName.Contains("平") || linkCtlName.Contains("侧"))
                            {
                                linkCtlName1 = linkCtlName.Substring(0, linkCtlName.Length - 1);
                                if (ctlList.ContainsKey(linkCtlName1))
                                {
                                    Control c = ctlList[linkCtlName1];

                                    bool exists = false;
                                    foreach (IntakeNode valveNode in path.Valves)
                                    {
                                        if (valveNode.Ctl == c)
                                        {
                                            if (linkCtlName.Contains("平"))
                                            {
                                                valveNode.ControlProperty = c.GetType().GetProperty("ASideStatus");
                                            }
                                            else if (linkCtlName.Contains("侧"))
                                            {
                                                valveNode.ControlProperty = c.GetType().GetProperty("BSideStatus");
                                            }
                                            exists = true;
                                            break;
                                        }
                                    }

                                    if (exists)
                                    {
                                        // Once a matching valve in this path is found, the scan of
                                        // the remaining tubes of this path ends.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                //(2)通过进料T型管获取分流阀门
                if (path.Tubes.Count > 1)
                {
                    // Only the last tube is considered, and only when it has no outgoing link,
                    // meaning it ends the path.
                    IntakeNode lastNode = path.Tubes[path.Tubes.Count - 1];
                    if (lastNode.LinkProperty == null)
                    {
                        XmlNode typeNode = PublicConfig.Instance.PropertyXmlDoc.SelectSingleNode("Components/Component[@Name=\"" + lastNode.Ctl.GetType().Name + "\"]/Propertys/Property[@Name=\"" + "LinkControl" + "\"]");
                        if (typeNode != null)
                        {
                            if (typeNode.Attributes["ControlPropertyName"] != null)
                            {
                                string PropertyName = typeNode.Attributes["ControlPropertyName"].Value;
                                lastNode.ControlProperty = lastNode.Ctl.GetType().GetProperty(PropertyName);
                            }
                        }
                    }
                }
                #endregion
            }

            return paths;
        }

        /// <summary>
        /// Depth-first walk of the link graph. It counts the parent's link properties (editor type
        /// containing LinkControlEditor) whose value names a known control after removing a 平 or 侧
        /// suffix. The first branch continues currentPath and each further branch gets a copy that
        /// is added to paths. The parent joins the path as a tube (ITube) or valve (IValve), and
        /// the walk then recurses into each linked control.
        /// </summary>
        private void GetPath(IntakeNode parent, IntakePath currentPath, List<IntakePath> paths, Dictionary<string, Control> ctlList)
        {
            PropertyInfo[] propertys = parent.Ctl.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            int create = 0;//为真的条数
            List<PropertyInfo> linkCtlProperties = new List<PropertyInfo>();//是对象属性[表现出来是字符串]

            for (int i = 0; i < propertys.Length; i++)
            {
                bool exist = false;
                object[] atts = propertys[i].GetCustomAttributes(typeof(EditorAttribute), false);
                foreach (object o in atts)
                {
                    if ((o as EditorAttribute).EditorTypeName.Contains("Zenrolor.Controls.Intake.Base.LinkControlEditor"))
                    {
                        object obj = propertys[i].GetValue(parent.Ctl, null);
                        string linkCtlName = obj as string;

                        if (!string.IsNullOrEmpty(linkCtlName))
                        {
                            if (linkCtlName.Contains("平") || linkCtlName.Contains("侧"))
                            {
                                linkCtlName = linkCtlName.Substring(0, linkCtlName.Length - 1);
                            }
                            if (ctlList.ContainsKey(linkCtlName))
                            {
                                exist = true;
                            }
                        }
                    }
                }
                if (exist)
                {
                    linkCtlProperties.Add(propertys[i]);
                    create++;
                }
            }

            // For example, a valve with two valid links gives create = 2: tempPath[0] is
            // currentPath and tempPath[1] is a new copy added to paths. The copies are made before
            // parent is appended.
            IntakePath[] tempPath = new IntakePath[create];
            if (create > 0)
            {
                tempPath[0] = currentPath;
            }
            for (int i = 1; i < create; i++)
            {
                tempPath[i] = new IntakePath(currentPath);
                paths.Add(tempPath[i]);
            }

            // Tubes join only the current path. Valves also give every branch copy its own node,
            // so each branch can record its own link and state property on it.
            Type tp = parent.Ctl.GetType().GetInterface("ITube");
            if (tp != null && tp.FullName == "Zenrolor.Controls.Intake.Base.ITube")
            {
                currentPath.Tubes.Add(parent);
            }
            else
            {
                tp = parent.Ctl.GetType().GetInterface("IValve");
                if (tp != null && tp.FullName == "Zenrolor.Controls.Intake.Base.IValve")
                {
                    currentPath.Valves.Add(parent);
                    for (int i = 1; i < create; i++)
                    {//复制提前含引用连接的值
                        tempPath[i].Valves.Add(new IntakeNode(parent));
                    }
                }
            }

            for (int i = 0; i < create; i++)
            {
                IntakeNode tempNode = null;
                if (i == 0)
                {
                    tempNode = parent;
                }
                else
                {
                    // For branches after the first, the link is read from the last valve in that
                    // branch's path, which is the node just added when parent is a valve.
                    tempNode = tempPath[i].Valves[tempPath[i].Valves.Count - 1];
                }

                PropertyInfo nodeP = linkCtlProperties[i];
                object obj = nodeP.GetValue(tempNode.Ctl, null);

                string linkCtlName = obj as string;
                if (linkCtlName.Contains("平") || linkCtlName.Contains("侧"))
                {
                    linkCtlName = linkCtlName.Substring(0, linkCtlName.Length - 1);
                }

                // The link property and, if PropertyXmlDoc lists one, the state property are
                // stored on the node. GetPaths reads the link and ProcessControlStatus reads and
                // writes the state.
                tempNode.LinkProperty = nodeP;

                XmlNode typeNode = PublicConfig.Instance.PropertyXmlDoc.SelectSingleNode("Components/Component[@Name=\"" + tempNode.Ctl.GetType().Name + "\"]/Propertys/Property[@Name=\"" + nodeP.Name + "\"]");
                if (typeNode != null)
                {
                    if (typeNode.Attributes["ControlPropertyName"] != null)
                    {
                        string PropertyName = typeNode.Attributes["ControlPropertyName"].Value;
                        tempNode.ControlProperty = tempNode.Ctl.GetType().GetProperty(PropertyName);
                    }
                }

                IntakeNode ctlNode = new IntakeNode();
                // The control named by the link becomes the next node visited on this branch's
                // path.
                ctlNode.Ctl = ctlList[linkCtlName];
                IntakePath innerPath = tempPath[i];
                GetPath(ctlNode, innerPath, paths, ctlList);
            }
        }

        /// <summary>
        /// 从ctlList 获取路径的最初根
        /// </summary>
        /// <param name="ctlList"></param>
        /// <returns></returns>
        private Dictionary<string, Control> GetRoots(Dictionary<string, Control> ctlList)
        {
            // Starts from every control and removes each one that some link property names. For
            // example, with A linking to B and B linking to C the only root is A; if every control
            // is linked to, there are no roots and therefore no paths.
            Dictionary<string, Control> roots = new Dictionary<string, Control>(ctlList);
            foreach (string key in ctlList.Keys)
            {
                Control c = ctlList[key];
                PropertyInfo[] propertys = c.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (PropertyInfo p in propertys)
                {
                    object[] atts = p.GetCustomAttributes(typeof(EditorAttribute), false);
                    foreach (object o in atts)
                    {
                        if ((o as EditorAttribute).EditorTypeName.Contains("Zenrolor.Controls.Intake.Base.LinkControlEditor"))
                        {
                            object obj = p.GetValue(c, null);
                            string linkCtlName = obj as string;

                            if (!string.IsNullOrEmpty(linkCtlName))
                            {
                                if (linkCtlName.Contains("平") || linkCtlName.Contains("侧"))
                                {
                                    linkCtlName = linkCtlName.Substring(0, linkCtlName.Length - 1);
                                }
                                if (roots.ContainsKey(linkCtlName))
                                {
                                    roots.Remove(linkCtlName);
                                    // Ends the attribute loop of this property only; the remaining
                                    // properties of the control are still checked.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return roots;
        }


        /// <summary>
        /// Registered as the factory's exception callback. Its body is empty, so reading exceptions
        /// stop here.
        /// </summary>
        private void OnExceptData(object sender, Exception ex)
        {
        }

        /// <summary>
        /// Converts reading values and expression results to a property's type. Null becomes a new
        /// instance for generic types (for Nullable&lt;int&gt; that is null) and null otherwise. An
        /// exact type match is returned as it is. Enums parse strings or take an int, so "Open" or
        /// 1 both work. Other generic types convert to their first type argument and wrap the
        /// result. Guid and Version are built from strings, non-IConvertible values pass unchanged,
        /// and everything else goes through Convert.ChangeType, so "3.5" becomes 3.5 for double and
        /// "abc" for int throws FormatException.
        /// </summary>
        private object ChangeType(object value, Type type)
        {
            if (value == null && type.IsGenericType) return Activator.CreateInstance(type);
            if (value == null) return null;
            if (type == value.GetType()) return value;
            if (type.IsEnum)
            {
                if (value is string)
                    return Enum.Parse(type, value as string);
                else
                    return Enum.ToObject(type, Convert.ToInt32(value));
            }
            if (!type.IsInterface && type.IsGenericType)
            {
                Type innerType = type.GetGenericArguments()[0];
                object innerValue = ChangeType(value, innerType);
                return Activator.CreateInstance(type, new object[] { innerValue });
            }
            if (value is string && type == typeof(Guid)) return new Guid(value as string);
            if (value is string && type == typeof(Version)) return new Version(value as string);
            if (!(value is IConvertible)) return value;

            //如果type是其他非常见类型将会报错[所以提前进行处理]
            return Convert.ChangeType(value, type);
        }

        /// <summary>
        /// Removes the entry keyed by the disposed form's Name, so a closed form is rebuilt on its
        /// next Simulation call.
        /// </summary>
        private void frm_Disposed(object sender, EventArgs e)
        {
            Form temp = sender as Form;

            if (_runForms.ContainsKey(temp.Name))
            {
                lock (_runForms) _runForms.Remove(temp.Name);
            }
        }
        #endregion

        #region 公开方法

        /// <summary>
        /// Closes every open form over a copy of the keys and removes each entry. Entries whose
        /// form is already disposed are left in place. Remove on a key frm_Disposed has already
        /// removed does nothing.
        /// </summary>
        public void CloseAllForms()
        {
            string[] keys = new string[this._runForms.Keys.Count];
            this._runForms.Keys.CopyTo(keys, 0);

            foreach (string key in keys)
            {
                if (_runForms.ContainsKey(key))
                {
                    if (!_runForms[key].IsDisposed)
                    {
                        this._runForms[key].Close();
                        lock (_runForms) _runForms.Remove(key);
                    }
                }

            }
        }
        #endregion

        /// <summary>
        /// Matches ProcessReadData and ProcessControlStatus so OnReadData can post them with
        /// BeginInvoke.
        /// </summary>
        private delegate void FormReadDataDelegate(Object sender, ReadEventArgs e);
        private delegate void FormExceptDataDelegate(Object sender, Exception e);

        #region 数据表达式
        /// <summary>
        /// 获取动态值
        /// </summary>
        /// <param name="sExpress"></param>
        /// <returns></returns>
        private object ExpressValue(string sExpress)
        {
            // Parses and then evaluates with the single shared analyzer. It returns null if either
            // step fails.
            bool ret = express.Parse(sExpress); if (ret) { bool ok = false; object value = express.Evaluate(ref ok); if (ok) { return value; } }
            return null;
        }
        //提供数学库函数
        private static Object express_OnCallBack(String funcName, Object[] param, ref Boolean isOk)
        {
            // Handles function calls from expressions. Names are matched case-insensitively
            // through ToUpper and use only param[0]. ABS returns a decimal, the others a double;
            // for example "sqrt(16)" gives 4.0. An unknown name sets isOk to false and returns 0.
            isOk = true;
            string FName = funcName.ToUpper();
            if (FName.Equals("SIN")) { return Math.Sin(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("COS")) { return Math.Cos(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("LOG10")) { return Math.Log10(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("EXP")) { return Math.Exp(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("ASIN")) { return Math.Asin(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("ACOS")) { return Math.Acos(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("ABS")) { return Math.Abs(System.Convert.ToDecimal(param[0])); }
            else if (FName.Equals("ATAN")) { return Math.Atan(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("CEILING")) { return Math.Ceiling(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("COSH")) { return Math.Cosh(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("FLOOR")) { return Math.Floor(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("SINH")) { return Math.Sinh(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("SQRT")) { return Math.Sqrt(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("TAN")) { return Math.Tan(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("TANH")) { return Math.Tanh(System.Convert.ToDouble(param[0])); }
            else if (FName.Equals("TRUNCATE")) { return Math.Truncate(System.Convert.ToDouble(param[0])); }
            isOk = false; return 0;
        }
        //获取实时数据
        private Boolean express_OnAccidenceAnalysis(ref Operand opd)
        {
            // Replaces a variable operand with the first data item, across all equipments and
            // groups, whose KeyName equals the operand's text, and returns true. An unknown name
            // becomes the number 0 and returns false. Operands that are not variables are left
            // unchanged.
            if (opd.Type == OperandType.Variable)
            {
                Dictionary<string, BaseEquip> AllEquips = Equips.Factory.Instance.AllEquips;
                foreach (string EquipGuid in AllEquips.Keys)
                {
                    Dictionary<string, BaseInfo.Group> INFO = AllEquips[EquipGuid].Group;
                    foreach (string GroupKey in INFO.Keys)
                    {
                        // The group's data values are copied to an array before the search, so
                        // changes to the collection during the search do not affect it.
                        BaseInfo.Data[] DATAARRAY = new BaseInfo.Data[INFO[GroupKey].Data.Count];
                        INFO[GroupKey].Data.Values.CopyTo(DATAARRAY, 0);
                        foreach (BaseInfo.Data dd in DATAARRAY)
                        {
                            if (dd.KeyName.Equals(opd.Value.ToString()))
                            {
                                opd.Type = OperandType.Number;
                                opd.Value = dd.Value; return true;
                            }
                        }
                    }
                }
                opd.Type = OperandType.Number; opd.Value = 0; return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
    }
}
