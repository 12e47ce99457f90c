// 替身：代替平台的 Zenrolor.Basic 程序集（动作描述、当前用户、运行方案、工程树读取、登录校验）。
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Zenrolor.Basic
{
    /// <summary>
    /// 当前登录用户
    /// </summary>
    public class UserInfo
    {
        private static readonly UserInfo _instance = new UserInfo();
        public static UserInfo Instance { get { return _instance; } }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string RoleID { get; set; }
    }

    /// <summary>
    /// 运行方案
    /// </summary>
    public class RunSchema
    {
        private static readonly RunSchema _instance = new RunSchema();
        public static RunSchema Instance { get { return _instance; } }
        public string ProjectPath { get; set; }
        public string EventConfigPath { get; set; }
    }

    /// <summary>
    /// 替身：登录服务不重建，只接受 App.config 中 loginUser/loginPassword 指定的账号
    /// </summary>
    public static class SignIn
    {
        public static bool Check(string userName, string password)
        {
            string user = ConfigurationManager.AppSettings["loginUser"];
            return !string.IsNullOrEmpty(user) && user == userName
                && ConfigurationManager.AppSettings["loginPassword"] == password;
        }
    }

    /// <summary>
    /// 工程导航树：.mprj 为嵌套的 Node 元素（Name、Text、Tag 属性）
    /// </summary>
    public static class TreeViewHelper
    {
        public static void LoadFromXml(TreeView tree, string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            tree.Nodes.Clear();
            AddNode(tree.Nodes, doc.DocumentElement);
        }

        private static void AddNode(TreeNodeCollection nodes, XmlElement element)
        {
            TreeNode node = nodes.Add(element.GetAttribute("Name"), element.GetAttribute("Text"));
            node.Tag = element.GetAttribute("Tag");
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                {
                    AddNode(node.Nodes, (XmlElement)child);
                }
            }
        }

        public static TreeNode GetFirstNodeByNodeName(TreeView tree, string name)
        {
            TreeNode[] found = tree.Nodes.Find(name, true);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>
        /// 结点在根结点之下的路径（各级 Text，以本机路径分隔符连接）
        /// </summary>
        public static string GetPathNoRoot(TreeNode node)
        {
            string path = node.Text;
            for (TreeNode parent = node.Parent; parent != null && parent.Parent != null; parent = parent.Parent)
            {
                path = Path.Combine(parent.Text, path);
            }
            return path;
        }
    }
}
