// 替身：代替平台的控件程序集 Zenrolor.Controls.Base / Zenrolor.Controls.Default（含 DesignAction）、视图基类和停靠状态。
using System.Collections.Generic;
using System.Windows.Forms;
using Zenrolor.Controls.Base;

namespace Zenrolor.Controls.Base
{
    /// <summary>
    /// 设计时配置的一个动作
    /// </summary>
    public class DesignAction
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
    }

    public interface IBaseControl
    {
    }

    public interface IPurviewControl
    {
    }

    public class MCDataSource
    {
    }

    public enum DbOptionTypes
    {
    }
}

namespace Zenrolor.Controls.Default
{
    /// <summary>
    /// 带权限标记的按钮；ClickActionList 由事件映射绑定到 Click
    /// </summary>
    public class MCButton : Button, IBaseControl
    {
        private List<DesignAction> _clickActionList = new List<DesignAction>();

        public bool MCPurview { get; set; }

        public List<DesignAction> ClickActionList
        {
            get { return _clickActionList; }
            set { _clickActionList = value; }
        }
    }
}

namespace Zenrolor.PlugIn.View
{
    public class DefaultViewContent : Form
    {
    }
}

namespace Zenrolor.Docking
{
    public enum DockState
    {
        Document,
        Float
    }
}
