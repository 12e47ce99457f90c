/*
 * Dispatches a control's runtime event to the actions configured on it. ExecuteAction looks up the
 * sender's runtime class name in PublicConfig's event map. For each Property entry whose
 * ControlPropertyName equals the event id, it reads the sender property named by the entry's Name
 * as a DesignAction list and passes the list's GUIDs to the action service. A FrmRunTemplate with
 * MCPurview first gets a fixed permission action added to its LoadActionList. The whole body runs
 * inside one try, so any exception is logged at debug level and never reaches the caller.
 */
using System;
using System.Collections.Generic;



using System.Windows.Forms;
using System.Data;
using System.Drawing;
using System.Xml;
using Zenrolor.PlugIn;
using Zenrolor.PlugIn.View;
using System.ComponentModel;
using Zenrolor.Basic;

using Zenrolor.Controls.Base;
using Zenrolor.ActionService;
using ICSharpCode.Core;
using Zenrolor.Core;

namespace Zenrolor.Gui.Common
{
    #region 平台宿主的辅助类
    public class MCEventHandler
    {
        private Component _currentControl;
        private List<DesignAction> _MCActionList;

        public MCEventHandler()
        {

        }

        /// <summary>
        /// actionList is cast with as, so any object that is not a List&lt;DesignAction&gt; leaves
        /// MCActionList null.
        /// </summary>
        public MCEventHandler(Component c, Object actionList)
        {
            _currentControl = c;
            _MCActionList = actionList as List<DesignAction>;
        }

        public Component CurrentControl
        {
            get
            {
                return _currentControl;
            }
            set
            {
                _currentControl = value;
            }
        }

        public List<DesignAction> MCActionList
        {
            get
            {
                return _MCActionList;
            }
            set
            {
                _MCActionList = value;
            }
        }


        /// <summary>
        /// 执行现有能力库的动画操作
        /// </summary>
        public void ExecuteAction(object sender, string eventId)
        {
            try
            {
                // A base control whose IsEventValid is false suppresses every action for this
                // event, including the permission step below.
                if (sender is IBaseControl)
                {
                    if (!(sender as IBaseControl).IsEventValid)
                    {
                        return;
                    }
                }
                string senderClassName = sender.GetType().Name;
                // This is an exact type comparison, so a subclass of FrmRunTemplate does not get
                // the permission action.
                if (sender.GetType() == typeof(FrmRunTemplate))
                {

                    //处理权限
                    if ((sender as FrmRunTemplate).MCPurview)
                    {
                        DesignAction designAction = new DesignAction();
                        designAction.GUID = "EE88F12802884A19B5D9BE2310E2B605";
                        designAction.Name = "通用权限控制";
                        designAction.Remark = "根据权限处理界面控件";
                        // The GUID check keeps repeated events from adding the permission action
                        // to LoadActionList more than once.
                        if (!(sender as FrmRunTemplate).LoadActionList.Exists(a => a.GUID == designAction.GUID))
                            (sender as FrmRunTemplate).LoadActionList.Add(designAction);
                    }
                }
                // The map is keyed by the short class name (GetType().Name), so types with the
                // same name in different namespaces share one entry. No entry means no action
                // runs.
                XmlNode xmlNode = PublicConfig.Instance.EventXmlDoc.SelectSingleNode((string.Format("Components/Component[@Name=\"{0}\"]", senderClassName)));
                if (xmlNode != null)
                {
                    XmlNodeList xmlNodeList = xmlNode.SelectNodes("Propertys/Property");

                    foreach (XmlNode node in xmlNodeList)
                    {
                        // An entry naming a property the sender lacks is skipped. An entry without
                        // a Name or ControlPropertyName attribute throws NullReferenceException,
                        // which the catch below logs.
                        System.Reflection.PropertyInfo pi = sender.GetType().GetProperty(node.Attributes["Name"].Value);
                        if (pi == null)
                        {

                            continue;
                        }
                        string controlPropertyName = node.Attributes["ControlPropertyName"].Value;
                        // For example, an entry with Name "ClickActionList" and
                        // ControlPropertyName "Click" makes event id "Click" read the sender's
                        // ClickActionList.
                        if (!string.IsNullOrEmpty(controlPropertyName) && controlPropertyName == eventId)
                        {
                            //如果是触发事件，则执行动画
                            object propertyValue = pi.GetValue(sender, null);
                            // The list read here replaces MCActionList, so after the call it holds
                            // the list of the last matching entry, or null if that property is not
                            // a List<DesignAction>.
                            _MCActionList = propertyValue as List<DesignAction>;
                            List<string> formTemplate_ActionId = new List<string>();
                            if (_MCActionList != null)
                            {
                                foreach (DesignAction item in _MCActionList)
                                {
                                    formTemplate_ActionId.Add(item.GUID);
                                }
                            }
                            // Run is called for each matching entry, in document order, even when
                            // the GUID list is empty.
                            Zenrolor.ActionService.Service.Instance.Run(sender, formTemplate_ActionId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace are logged as two separate debug lines, and the
                // exception is swallowed.
                LoggingService<MCEventHandler>.Debug(ex.Message);
                LoggingService<MCEventHandler>.Debug(ex.StackTrace);
            }
        }
    }
    #endregion
}
