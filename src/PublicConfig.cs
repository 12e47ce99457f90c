/*
 * Shared configuration holder that loads three XML documents describing component properties,
 * actions and events. Each file name comes from an appSettings key and is appended to the startup
 * folder. A copy whose name carries the current UI culture is preferred, and the base file is used
 * when that copy is absent. The event document is what MCEventHandler queries. RefreshConfig
 * discards and reloads all three documents, and CopyFilesDirs copies a folder tree recursively.
 */
using System;
using System.Xml;
using System.IO;
using System.Configuration;
using System.Windows.Forms;
using ICSharpCode.Core;
using System.Threading;

namespace Zenrolor.Gui.Common
{
    public class PublicConfig
    {
        /// <summary>
        /// Created on first access to Instance, which checks for null and creates it without any
        /// locking.
        /// </summary>
        private static PublicConfig _instance;
        private string _componentsPropertyFile = String.Empty;
        private string _componentsActionFile = String.Empty;
        private string _componentsEventFile = String.Empty;

        /// <summary>
        /// The documents start out empty. If a file is missing on first load, callers get an empty
        /// document, where SelectSingleNode returns null.
        /// </summary>
        private XmlDocument _propertyXmlDoc = new XmlDocument();
        private XmlDocument _actionXmlDoc = new XmlDocument();
        private XmlDocument _eventXmlDoc = new XmlDocument();

        private PublicConfig()
        {
            this.Load();
        }

        private void Load()
        {
            // A missing key yields null, and concatenating null leaves just the startup folder as
            // the path.
            _componentsPropertyFile = ConfigurationManager.AppSettings["componentsPropertyFile"];
            _componentsActionFile = ConfigurationManager.AppSettings["componentsActionFile"];
            _componentsEventFile = ConfigurationManager.AppSettings["componentsEventFile"];


            // The paths are joined by plain concatenation, so the setting must begin with a
            // separator: a startup folder C:\App and a setting \Config\Props.xml give
            // C:\App\Config\Props.xml.
            string xmlPath = Application.StartupPath + _componentsPropertyFile;
            string xmlPathAction = Application.StartupPath + _componentsActionFile;
            string xmlPathEvent = Application.StartupPath + _componentsEventFile;

            try
            {
                //加载本地语言类型的配置文件
                string localLanguage = Thread.CurrentThread.CurrentUICulture.Name;
                // Continuing the example with culture zh-CN gives C:\App\Config\Props.zh-CN.xml.
                // The invariant culture has an empty name, which gives Props..xml.
                string localXmlPath = Path.Combine(Path.GetDirectoryName(xmlPath), Path.GetFileNameWithoutExtension(xmlPath));
                localXmlPath = localXmlPath + "." + localLanguage + Path.GetExtension(xmlPath);

                string localXmlPathAction = Path.Combine(Path.GetDirectoryName(xmlPathAction), Path.GetFileNameWithoutExtension(xmlPathAction));
                localXmlPathAction = localXmlPathAction + "." + localLanguage + Path.GetExtension(xmlPathAction);

                string localXmlPathEvent = Path.Combine(Path.GetDirectoryName(xmlPathEvent), Path.GetFileNameWithoutExtension(xmlPathEvent));
                localXmlPathEvent = localXmlPathEvent + "." + localLanguage + Path.GetExtension(xmlPathEvent);

                // Each file falls back on its own, so one document can be localized while another
                // is not.
                if (!File.Exists(localXmlPath))
                {
                    localXmlPath = xmlPath;
                }
                if (!File.Exists(localXmlPathAction))
                {
                    localXmlPathAction = xmlPathAction;
                }
                if (!File.Exists(localXmlPathEvent))
                {
                    localXmlPathEvent = xmlPathEvent;
                }
                //复制
                xmlPath = localXmlPath;
                xmlPathAction = localXmlPathAction;
                xmlPathEvent = localXmlPathEvent;

                if (File.Exists(xmlPath))
                {
                    LoggingService.Info("加载组件属性文件...");
                    // After RefreshConfig the field is null, so if the file is missing it stays
                    // null and the property returns null.
                    if (_propertyXmlDoc == null)
                    {
                        _propertyXmlDoc = new XmlDocument();
                    }

                    // A malformed file is logged here, and the documents that follow still load.
                    try
                    {
                        _propertyXmlDoc.Load(xmlPath);
                    }
                    catch (XmlException e)
                    {
                        LoggingService.Error(e.Message + "\r\n" + e.StackTrace);
                    }
                }

                if (File.Exists(xmlPathAction))
                {
                    LoggingService.Info("加载组件动画文件...");
                    if (_actionXmlDoc == null)
                    {
                        _actionXmlDoc = new XmlDocument();
                    }

                    try
                    {
                        _actionXmlDoc.Load(xmlPathAction);
                    }
                    catch (XmlException e)
                    {
                        LoggingService.Error(e.Message + "\r\n" + e.StackTrace);
                    }
                }

                if (File.Exists(xmlPathEvent))
                {
                    LoggingService.Info("加载组件动画文件...");
                    if (_eventXmlDoc == null)
                    {
                        _eventXmlDoc = new XmlDocument();
                    }

                    _eventXmlDoc.Load(xmlPathEvent);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so construction still succeeds and Instance
                // returns an object.
                LoggingService.Error(e.Message + "\r\n" + e.StackTrace);
            }
        }

        public static PublicConfig Instance
        {
            get
            {
                // Only the first access calls the constructor and Load. Later changes to the files
                // need RefreshConfig.
                if (_instance == null)
                {
                    _instance = new PublicConfig();
                }

                return _instance;
            }
        }

        public string ComponentsPropertyFile
        {
            get { return _componentsPropertyFile; }
        }

        public string ComponentsActionFile
        {
            get { return _componentsActionFile; }
        }

        public string ComponentsEventFile
        {
            get { return _componentsEventFile; }
        }

        public XmlDocument PropertyXmlDoc
        {
            get { return _propertyXmlDoc; }
            set { _propertyXmlDoc = value; }
        }

        public XmlDocument ActionXmlDoc
        {
            get { return _actionXmlDoc; }
            set { _actionXmlDoc = value; }
        }

        public XmlDocument EventXmlDoc
        {
            get { return _eventXmlDoc; }
            set { _eventXmlDoc = value; }
        }

        public void RefreshConfig()
        {
            // The documents are cleared first so that Load builds new ones instead of reusing the
            // old objects.
            _propertyXmlDoc = null;
            _actionXmlDoc = null;
            _eventXmlDoc = null;

            Load();
        }
        /// <summary>
        /// 将一个文件夹内容，复制到另一个文件夹
        /// </summary>
        /// <param name="yanfilepath">原始文件夹</param>
        /// <param name="mudifilepath">目的文件夹</param>
        public void CopyFilesDirs(string yanfilepath, string mudifilepath)
        {
            try
            {
                // A missing source folder throws here. The destination folder must already exist
                // because the files are copied straight into it.
                String[] dirs = Directory.GetDirectories(yanfilepath);
                //获取源文件夹下文件列表
                String[] files = Directory.GetFiles(yanfilepath);
                if (files.Length != 0)
                {
                    // Existing files with the same name are overwritten because the overwrite flag
                    // is true.
                    for (int i = 0; i < files.Length; i++)
                        File.Copy(yanfilepath + "//" + Path.GetFileName(files[i]), mudifilepath + "//" + Path.GetFileName(files[i]), true);

                }
                if (dirs.Length != 0)
                {
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        // Each subfolder is created before the recursive call copies into it.
                        // Creating a folder that already exists does nothing.
                        Directory.CreateDirectory(mudifilepath + "//" + Path.GetFileName(dirs[i]));
                        CopyFilesDirs(yanfilepath + "//" + Path.GetFileName(dirs[i]), mudifilepath + "//" + Path.GetFileName(dirs[i]));

                    }
                }
                else
                {
                    // A folder with no subfolders ends this branch of the recursion.
                    return;
                }
            }
            catch (Exception ex)
            {
                // Unlike Load, any I/O failure here reaches the caller, and files copied before
                // the failure stay in place.
                throw ex;
            }
        }
    }
}
