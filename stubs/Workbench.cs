// 替身：代替宿主程序的主窗口 Zenrolor.Gui.Workbench（不重建，只有 ViewContentDic 和 ShowView）。
using System.Collections.Generic;
using System.Windows.Forms;
using Zenrolor.Docking;
using Zenrolor.PlugIn.View;

namespace Zenrolor.Gui.Workbench
{
    public static class WorkbenchSingleton
    {
        public static DefaultWorkbench Workbench { get; set; }
    }

    public class DefaultWorkbench : Form
    {
        private readonly Dictionary<string, DefaultViewContent> _viewContentDic = new Dictionary<string, DefaultViewContent>();

        public Dictionary<string, DefaultViewContent> ViewContentDic
        {
            get { return _viewContentDic; }
        }

        public void ShowView(string name, DefaultViewContent view)
        {
            ShowView(name, view, DockState.Document);
        }

        public void ShowView(string name, DefaultViewContent view, DockState dockState)
        {
            _viewContentDic[name] = view;
            if (dockState == DockState.Float)
            {
                view.Show(this);
                return;
            }
            view.TopLevel = false;
            view.FormBorderStyle = FormBorderStyle.None;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            view.Show();
            view.BringToFront();
        }
    }
}
