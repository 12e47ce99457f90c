// 示例宿主：创建工作台替身，初始化运行引擎，按命令行显示画面。
// 用法: ZenrolorExample.exe <工程目录> [画面名=Main] [显示方式=EmbedMainWorkbench|UnEmbedMainWorkbench|DialogUnEmbedMainWorkbench|DoubleShow|AutoHire|Panel]
using System;
using System.Windows.Forms;
using Zenrolor.Basic;
using Zenrolor.Gui.Common;
using Zenrolor.Gui.Workbench;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The workbench is published through WorkbenchSingleton before the engine is initialised,
        // and it is the form that Application.Run keeps alive.
        DefaultWorkbench workbench = new DefaultWorkbench { Text = "Workbench", Width = 800, Height = 600 };
        WorkbenchSingleton.Workbench = workbench;
        // If Init returns false, Main returns before the message loop starts, so no window is ever
        // shown. args[0] is the project directory.
        if (!RunEngine.Instance.Init(args[0], false, true)) return;
        string screen = args.Length > 1 ? args[1] : "Main";
        string mode = args.Length > 2 ? args[2] : "EmbedMainWorkbench";
        // Showing the screen waits for Shown, so it runs once the workbench is on screen and
        // inside the message loop started below.
        workbench.Shown += (s, e) =>
        {
            // "Panel" is not a FormShowType member. It takes its own path: the screen is rendered
            // into a fill-docked panel through Run, not through Simulation.
            if (mode == "Panel")
            {
                Panel panel = new Panel { Dock = DockStyle.Fill };
                workbench.Controls.Add(panel);
                RunEngine.Instance.Run(screen, panel);
            }
            else
            {
                // The node is found by Name at any depth of the engine's tree, and the first match
                // wins. Enum.Parse is case-sensitive, so a mode such as "doubleshow" throws
                // ArgumentException inside the Shown handler.
                TreeNode node = TreeViewHelper.GetFirstNodeByNodeName(RunEngine.Instance.Tree, screen);
                RunEngine.Instance.Simulation(node, (FormShowType)Enum.Parse(typeof(FormShowType), mode));
            }
        };
        Application.Run(workbench);
    }
}
