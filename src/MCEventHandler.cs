/*
 * Runs the actions a designer attached to one event of a control or form. It looks up the sender's
 * runtime class name in PublicConfig's event document, reads each configured property whose
 * ControlPropertyName equals the event id, and passes the GUIDs of that property's DesignAction
 * list to the action service in list order. Before this lookup, a protected FrmRunTemplate gets a
 * permission action appended to its load list, and a protected MCButton must pass a login dialog.
 * Any exception is logged at debug level and is not passed on to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.Core;
using Zenrolor.Controls.Base;
using Zenrolor.Controls.Default;

namespace Zenrolor.Gui.Common
{
    public class MCEventHandler
    {
        private Component _currentControl;
        private List<DesignAction> _MCActionList;

        public MCEventHandler()
        {

        }

        public MCEventHandler(Component c, object actionList)
        {
            _currentControl = c;
            _MCActionList = actionList as List<DesignAction>;
        }

        public Component CurrentControl
        {
            get { return _currentControl; }
            set { _currentControl = value; }
        }

        public List<DesignAction> MCActionList
        {
            get { return _MCActionList; }
            set { _MCActionList = value; }
        }

        /// <summary>
        /// 执行控件事件对应的动作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="eventId"></param>
        public void ExecuteAction(object sender, EventArgs e, string eventId)
        {
            try
            {
                string senderName = sender.GetType().Name;
                XmlNode node;
                // Exact type comparison, so a subclass of FrmRunTemplate or MCButton skips these
                // permission steps.
                if (sender.GetType() == typeof(FrmRunTemplate))
                {
                    //如果是窗体，且加载了权限控制
                    if ((sender as FrmRunTemplate).MCPurview)
                    {
                        //在窗体加载之前可以添加一个动作判断该权限
                        DesignAction action = new DesignAction();

                        //动作GUID定死
                        action.GUID = "EE88F12802884A19B5D9BE2310E2B605";
                        action.Name = "通用权限控制";
                        action.Remark = "根据权限处理界面控件";
                        // Appended once; later load or activated events find it already listed.
                        if (!(sender as FrmRunTemplate).LoadActionList.Exists(a => a.GUID == action.GUID))
                            (sender as FrmRunTemplate).LoadActionList.Add(action);
                    }
                }

                if (sender.GetType() == typeof(MCButton))
                {
                    //如果是按钮，且绑定了权限控制
                    if ((sender as MCButton).MCPurview)
                    {
                        // FindForm returns the button's containing form, and the cast gives null
                        // when that form is not a FrmRunTemplate.
                        using (FrmSysLogin f = new FrmSysLogin((sender as MCButton).FindForm() as FrmRunTemplate, sender as MCButton))
                        {
                            //如果得到验证，则继续执行按钮命令
                            if (f.ShowDialog() != DialogResult.OK)
                            {
                                // Any result other than OK ends the method before the configured
                                // actions run.
                                return;
                            }
                            f.Close();
                        }
                    }
                }

                //得到节点
                node = PublicConfig.Instance.EventXmlDoc.SelectSingleNode(
                    String.Format("Components/Component[@Name=\"{0}\"]", senderName));
                // For an MCButton sender the query is Components/Component[@Name="MCButton"],
                // matched by class name without namespace. If no entry matches, nothing runs.
                if (node != null)
                {
                    XmlNodeList propertyNodes = node.SelectNodes("Propertys/Property");
                    foreach (XmlNode propertyNode in propertyNodes)
                    {
                        //得到对应的属性
                        PropertyInfo info = sender.GetType().GetProperty(
                            propertyNode.Attributes["Name"].Value);
                        // Names are matched against the sender's public instance properties, and
                        // configured names that the type lacks are skipped.
                        if (info == null)//如果属性不存在，则跳过
                        {
                            continue;
                        }

                        string controlPropertyName = propertyNode.Attributes["ControlPropertyName"].Value;
                        // Only entries tied to this event id run. Several matching entries each
                        // start their own action service run.
                        if (controlPropertyName == null || !controlPropertyName.Equals(eventId))
                            continue;

                        object actions = info.GetValue(sender, null);

                        // The field is overwritten by each matching entry. A property value that
                        // is not a List<DesignAction> gives null, and the service is then called
                        // with an empty GUID list.
                        _MCActionList = actions as List<DesignAction>;

                        List<string> actionGuids = new List<string>();
                        if (_MCActionList != null)
                        {
                            foreach (DesignAction item in _MCActionList)
                            {
                                actionGuids.Add(item.GUID);
                            }
                        }
                        // A sender that does not implement IBaseControl fails this cast, and the
                        // failure is caught and logged below.
                        Zenrolor.ActionService.Service.Instance.Run((IBaseControl)sender, e, actionGuids);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug(ex.Message);
                LoggingService.Debug(ex.StackTrace);
            }
        }
    }
}
