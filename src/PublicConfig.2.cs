/*
 * Keeps one lazily created instance that reads three file-name settings from the application
 * configuration, resolves them against the application startup folder and loads each existing file
 * into its own XmlDocument. For every file a culture-specific variant is preferred when it exists
 * on disk, and the plain file is used otherwise. The loaded documents are exposed through
 * properties. RefreshConfig clears them and repeats the whole load, including reading the settings
 * again. CopyFilesDirs is unrelated to the documents and recursively copies one directory tree
 * into another.
 */
using System;
using System.Threading;
using System.IO;
using System.Configuration;
using System.Xml;
using System.Windows.Forms;
using ICSharpCode.Core;
namespace Zenrolor.Gui.Common
{
    public class PublicConfig
    {
        private static PublicConfig _instance = null;

        private string _componentsPropertyFile = string.Empty;
        private string _componentsActionFile = string.Empty;
        private string _componentsEventFile = string.Empty;

        private XmlDocument _propertyXmlDoc = new XmlDocument();
        private XmlDocument _actionXmlDoc = new XmlDocument();
        private XmlDocument _eventXmlDoc = new XmlDocument();

        private PublicConfig()
        {
            Load();
        }

        private void Load()
        {
            // The settings are read again on every Load, so RefreshConfig also picks up changed
            // setting values.
            _componentsPropertyFile = ConfigurationManager.AppSettings["componentsPropertyFile"];
            _componentsActionFile = ConfigurationManager.AppSettings["componentsActionFile"];
            _componentsEventFile = ConfigurationManager.AppSettings["componentsEventFile"];

            // The paths are joined by string concatenation, not Path.Combine, so each setting must
            // begin with a separator: startup folder C:\App plus \Config\Props.xml gives
            // C:\App\Config\Props.xml.
            string xmlFilePath = Application.StartupPath + _componentsPropertyFile;
            string actionXmlFilePath = Application.StartupPath + _componentsActionFile;
            string eventXmlFilePath = Application.StartupPath + _componentsEventFile;
            try
            {
                // This holds the full UI culture name, such as zh-CN, not a two-letter code.
                string twoLetterISOLanguageName = Thread.CurrentThread.CurrentUICulture.Name;

                #region 获取本地化的能力点


                string xmlFilePath_local = Path.Combine(Path.GetDirectoryName(xmlFilePath), Path.GetFileNameWithoutExtension(xmlFilePath));
                xmlFilePath_local = xmlFilePath_local + "." + twoLetterISOLanguageName + Path.GetExtension(xmlFilePath);

                string actionXmlFilePath_local = Path.Combine(Path.GetDirectoryName(actionXmlFilePath), Path.GetFileNameWithoutExtension(actionXmlFilePath));
                actionXmlFilePath_local = actionXmlFilePath_local + "." + twoLetterISOLanguageName + Path.GetExtension(actionXmlFilePath);

                string eventXmlFilePath_local = Path.Combine(Path.GetDirectoryName(eventXmlFilePath), Path.GetFileNameWithoutExtension(eventXmlFilePath));
                eventXmlFilePath_local = eventXmlFilePath_local + "." + twoLetterISOLanguageName + Path.GetExtension(eventXmlFilePath);


                // The fallback is decided per file, so one document can be localized while the
                // others use their plain files.
                if (!File.Exists(xmlFilePath_local))
                {
                    xmlFilePath_local = xmlFilePath;
                }

                if (!File.Exists(actionXmlFilePath_local))
                {
                    actionXmlFilePath_local = actionXmlFilePath;
                }

                if (!File.Exists(eventXmlFilePath_local))
                {
                    eventXmlFilePath_local = eventXmlFilePath;
                }

                xmlFilePath = xmlFilePath_local;
                actionXmlFilePath = actionXmlFilePath_local;
                eventXmlFilePath = eventXmlFilePath_local;


                #endregion







                // When a file is missing it is neither loaded nor logged, and its document is left
                // as it was.
                if (File.Exists(xmlFilePath))
                {
                    LoggingService<PublicConfig>.Info("加载组件属性文件...");
                    // The document is recreated here after RefreshConfig has set it to null; if
                    // the file is missing after a refresh, the property stays null.
                    if (_propertyXmlDoc == null)
                    {
                        _propertyXmlDoc = new XmlDocument();
                    }
                    try
                    {
                        _propertyXmlDoc.Load(xmlFilePath);
                    }
                    catch (XmlException ex)
                    {
                        LoggingService<PublicConfig>.Error(ex.Message + "\r\n" + ex.StackTrace);
                    }
                }

                if (File.Exists(actionXmlFilePath))
                {
                    LoggingService<PublicConfig>.Info("加载组件动画文件...");
                    if (_actionXmlDoc == null)
                    {
                        _actionXmlDoc = new XmlDocument();
                    }
                    try
                    {
                        _actionXmlDoc.Load(actionXmlFilePath);
                    }
                    catch (XmlException ex)
                    {
                        LoggingService<PublicConfig>.Error(ex.Message + "\r\n" + ex.StackTrace);
                    }
                }

                if (File.Exists(eventXmlFilePath))
                {
                    LoggingService<PublicConfig>.Info("加载组件事件文件...");
                    if (_eventXmlDoc == null)
                    {
                        _eventXmlDoc = new XmlDocument();
                    }
                    // This load has no inner XmlException handler, so a malformed event file
                    // reaches the outer catch; because it loads last, the property and action
                    // documents are already in place by then.
                    _eventXmlDoc.Load(eventXmlFilePath);
                }
            }
            catch (Exception ex)
            {
                // A malformed document is logged above and the others still load; any other
                // exception here is logged and the instance is still created.
                LoggingService<PublicConfig>.Error(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The instance is created on first access, and its constructor runs Load, so that first
        /// read does all the file I/O.
        /// </summary>
        public static PublicConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PublicConfig();
                }
                return _instance;
            }
        }

        public string ComponentsPropertyFile
        {
            get
            {
                return _componentsPropertyFile;
            }
        }

        public string ComponentsActionFile
        {
            get
            {
                return _componentsActionFile;
            }
        }

        public string ComponentsEventFile
        {
            get
            {
                return _componentsEventFile;
            }
        }

        /// <summary>
        /// The setters let callers replace a document directly; the next RefreshConfig replaces it
        /// again from disk.
        /// </summary>
        public XmlDocument PropertyXmlDoc
        {
            get
            {
                return _propertyXmlDoc;
            }
            set
            {
                _propertyXmlDoc = value;
            }
        }

        public XmlDocument ActionXmlDoc
        {
            get
            {
                return _actionXmlDoc;
            }
            set
            {
                _actionXmlDoc = value;
            }
        }

        public XmlDocument EventXmlDoc
        {
            get
            {
                return _eventXmlDoc;
            }
            set
            {
                _eventXmlDoc = value;
            }
        }


        /// <summary>
        /// 刷新能力点、组件点外观的、组件事件的配合信息
        /// </summary>
        public void RefreshConfig()
        {
            // Callers that kept the old document references still hold the old documents, while
            // the properties return the newly loaded ones.
            _propertyXmlDoc = null;
            _actionXmlDoc = null;
            _eventXmlDoc = null;
            Load();
        }

        /// <summary>
        /// 遍历目录及子目录
        /// </summary>
        /// <param name="yanfilepath">源目录</param>
        /// <param name="mudifilepath">复制到的目录</param>
        public void CopyFilesDirs(string yanfilepath, string mudifilepath)
        {
            // Copies the files at the current level first, overwriting any existing ones, then
            // creates each subdirectory under the destination and recurses into it, so the whole
            // tree is copied depth-first. Only subdirectories are created here, so the destination
            // root must already exist. Any exception is passed to the caller, and files already
            // copied stay in place.
            try
            {

                string[] directions = System.IO.Directory.GetDirectories(yanfilepath);
                string[] filenames = System.IO.Directory.GetFiles(yanfilepath);
                if (filenames.Length != 0)//先复制文件
                {
                    for (int i = 0; i < filenames.Length; i++)//遍历所有文件
                        System.IO.File.Copy(yanfilepath + "//" + System.IO.Path.GetFileName(filenames[i]), mudifilepath + "//" + System.IO.Path.GetFileName(filenames[i]), true);//复制文件,true代表可以覆盖同名文件
                }
                if (directions.Length != 0)//存在目录就迭代
                {
                    for (int j = 0; j < directions.Length; j++)
                    {
                        // The subdirectory has to exist before the recursive call, because that
                        // call copies files straight into it.
                        System.IO.Directory.CreateDirectory(mudifilepath + "//" + System.IO.Path.GetFileName(directions[j]));//在复制到的目录里建立目录
                        CopyFilesDirs(yanfilepath + "//" + System.IO.Path.GetFileName(directions[j]), mudifilepath + "//" + System.IO.Path.GetFileName(directions[j]));//递归调用
                    }
                }
                else return;
            }
            catch (Exception err) { throw err; }
        }
    }
}
