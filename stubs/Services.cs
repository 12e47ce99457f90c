// 替身：代替平台的数据源工厂（Zenrolor.Codd.DB）和动作服务（Zenrolor.ActionService）。
// 动作引擎不重建：Service 只记录工程并通过 LoggingService 按顺序记下要执行的每个动作 GUID。
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.Core;
using Zenrolor.Controls.Base;

namespace Zenrolor.Codd.DB
{
    public delegate void CallBackDelegate();

    public class DataSourceFactory
    {
        private static readonly DataSourceFactory _instance = new DataSourceFactory();
        private XmlDocument _dataSource = new XmlDocument();

        public static DataSourceFactory Instance { get { return _instance; } }

        public void RefreshDataFromFile(string file, params CallBackDelegate[] callBack)
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(file))
            {
                doc.Load(file);
            }
            _dataSource = doc;
            LoggingService.Info("数据源: " + file + " (" + doc.SelectNodes("//DataSource").Count + ")");
            foreach (CallBackDelegate c in callBack)
            {
                c();
            }
        }
    }
}

namespace Zenrolor.ActionService
{
    public class Service
    {
        private static readonly Service _instance = new Service();
        private string _projectWizardName;

        public static Service Instance { get { return _instance; } }

        public void IniRuntimeAction(string projectWizardName, bool isAutoRun)
        {
            _projectWizardName = projectWizardName;
            LoggingService.Info("动作服务: " + projectWizardName + " 自动运行=" + isAutoRun);
        }

        public void Run(IBaseControl control, EventArgs e, List<string> actionGuids)
        {
            string name = control is Control ? ((Control)control).Name : control.GetType().Name;
            foreach (string guid in actionGuids)
            {
                LoggingService.Info("执行动作 " + guid + " 控件 " + name + " 工程 " + _projectWizardName);
            }
        }
    }
}
