// 替身：代替外部设备接口 Zenrolor.Equips（设备不重建）。读取设备文件
// （Equip/Group/Data 元素，Data 有 KeyName、Value），启动后约每秒按文件当前值发出一次读数，直到停止。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;

namespace Zenrolor.Equips
{
    public class ReadEventArgs : EventArgs
    {
        public Dictionary<string, object> Data { get; set; }
    }

    public delegate void ReadDataEventHandler(object sender, ReadEventArgs e);

    public delegate void ExceptEventHandler(object sender, Exception e);

    public class BaseInfo
    {
        public class Data
        {
            public string KeyName { get; set; }
            public object Value { get; set; }
        }

        public class Group
        {
            public Dictionary<string, Data> Data = new Dictionary<string, Data>();
        }
    }

    public class BaseEquip
    {
        public Dictionary<string, BaseInfo.Group> Group = new Dictionary<string, BaseInfo.Group>();
    }

    public class Factory
    {
        private static readonly Factory _instance = new Factory();
        private ReadDataEventHandler _readData;
        private ExceptEventHandler _except;
        private Timer _timer;

        public static Factory Instance { get { return _instance; } }

        public string ProjectWizardName { get; set; }
        public string ConfigFile { get; set; }
        public Dictionary<string, BaseEquip> AllEquips { get; private set; }

        private Factory()
        {
            AllEquips = new Dictionary<string, BaseEquip>();
        }

        public void SetAllReadDataEvent(ReadDataEventHandler handler) { _readData = handler; }

        public void SetAllExceptEvent(ExceptEventHandler handler) { _except = handler; }

        public void AllReadStart()
        {
            AllReadStop();
            _timer = new Timer(Read, null, 0, 1000);
        }

        public void AllReadStop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void Read(object state)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ConfigFile);
                Dictionary<string, BaseEquip> equips = new Dictionary<string, BaseEquip>();
                Dictionary<string, object> values = new Dictionary<string, object>();
                foreach (XmlElement e in doc.SelectNodes("//Equip"))
                {
                    BaseEquip equip = new BaseEquip();
                    foreach (XmlElement g in e.SelectNodes("Group"))
                    {
                        BaseInfo.Group group = new BaseInfo.Group();
                        foreach (XmlElement d in g.SelectNodes("Data"))
                        {
                            double number;
                            object value = d.GetAttribute("Value");
                            if (double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                            {
                                value = number;
                            }
                            group.Data[d.GetAttribute("KeyName")] = new BaseInfo.Data { KeyName = d.GetAttribute("KeyName"), Value = value };
                            values[d.GetAttribute("KeyName")] = value;
                        }
                        equip.Group[g.GetAttribute("Name")] = group;
                    }
                    equips[e.GetAttribute("Name")] = equip;
                }
                AllEquips = equips;
                if (_readData != null) _readData(this, new ReadEventArgs { Data = values });
            }
            catch (Exception ex)
            {
                if (_except != null) _except(this, ex);
            }
        }
    }
}
