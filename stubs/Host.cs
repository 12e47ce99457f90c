// 替身：代替平台的设计器宿主（命名空间 Host 与 Zenrolor.Core.Service.ZenrolorServiceManager）。
// 布局文件：每个组件一个 Object 元素（type 为完整类型名，name 为名称），其 Property 子元素为设置的属性，
// 子控件嵌套在父控件之下；List<DesignAction> 属性以 Item 元素给出。
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Xml;
using Zenrolor.Controls.Base;

namespace Host
{
    public class ObjectDescriptor
    {
        public string ParentName { get; set; }
        public List<string> Properties { get; set; }
    }

    public static class XmlHandler
    {
        public static Dictionary<string, ObjectDescriptor> ParseFormXml(string file)
        {
            Dictionary<string, ObjectDescriptor> dic = new Dictionary<string, ObjectDescriptor>();
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement obj in doc.SelectNodes("//Object"))
            {
                ObjectDescriptor d = new ObjectDescriptor();
                d.ParentName = obj.ParentNode is XmlElement ? ((XmlElement)obj.ParentNode).GetAttribute("name") : null;
                d.Properties = new List<string>();
                foreach (XmlElement p in obj.SelectNodes("Property"))
                {
                    d.Properties.Add(p.GetAttribute("name"));
                }
                dic[obj.GetAttribute("name")] = d;
            }
            return dic;
        }
    }

    /// <summary>
    /// 给复制出的组件提供可改名的站点
    /// </summary>
    public class IDEContainer : Container
    {
        public IDEContainer(IDesignerHost host)
        {
        }

        public ISite CreateSite(IComponent component)
        {
            return base.CreateSite(component, null);
        }

        /// <summary>
        /// 站点不在本容器的列表中，名称无需校验
        /// </summary>
        protected override void ValidateName(IComponent component, string name)
        {
        }
    }

    /// <summary>
    /// 按布局文件创建组件，根组件在前，父在子前
    /// </summary>
    public class BasicHostLoader
    {
        public List<IComponent> mComponents = new List<IComponent>();
        internal Container container = new Container();

        internal BasicHostLoader(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Load(doc.DocumentElement, null);
        }

        private void Load(XmlElement obj, System.Windows.Forms.Control parent)
        {
            Type type = FindType(obj.GetAttribute("type"));
            IComponent component = (IComponent)Activator.CreateInstance(type);
            container.Add(component, obj.GetAttribute("name"));
            mComponents.Add(component);
            foreach (XmlElement p in obj.SelectNodes("Property"))
            {
                var info = type.GetProperty(p.GetAttribute("name"));
                if (typeof(List<DesignAction>).IsAssignableFrom(info.PropertyType))
                {
                    List<DesignAction> list = new List<DesignAction>();
                    foreach (XmlElement item in p.SelectNodes("Item"))
                    {
                        list.Add(new DesignAction { GUID = item.GetAttribute("GUID"), Name = item.GetAttribute("Name"), Remark = item.GetAttribute("Remark") });
                    }
                    info.SetValue(component, list, null);
                }
                else
                {
                    info.SetValue(component, TypeDescriptor.GetProperties(component)[info.Name].Converter.ConvertFromInvariantString(p.InnerText), null);
                }
            }
            if (parent != null && component is System.Windows.Forms.Control)
            {
                parent.Controls.Add((System.Windows.Forms.Control)component);
            }
            foreach (XmlElement child in obj.SelectNodes("Object"))
            {
                Load(child, component as System.Windows.Forms.Control);
            }
        }

        private static Type FindType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = assembly.GetType(name);
                if (t != null) return t;
            }
            throw new TypeLoadException(name);
        }
    }

    public class HostControl : IDisposable
    {
        private readonly Container _container;

        internal HostControl(Container container)
        {
            _container = container;
        }

        public void Dispose()
        {
            _container.Dispose();
        }
    }

    public class HostSurfaceManager
    {
        public BasicHostLoader basicHostLoader;

        public HostControl LoadNewHost(string file)
        {
            basicHostLoader = new BasicHostLoader(file);
            return new HostControl(basicHostLoader.container);
        }
    }
}

namespace Zenrolor.Core.Service
{
    public class ZenrolorServiceManager
    {
        private static readonly ZenrolorServiceManager _instance = new ZenrolorServiceManager();
        private readonly Host.HostSurfaceManager _hostSurfaceManager = new Host.HostSurfaceManager();

        public static ZenrolorServiceManager Instance { get { return _instance; } }

        public Host.HostSurfaceManager HostSurfaceManager { get { return _hostSurfaceManager; } }
    }
}
