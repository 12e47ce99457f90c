/*
 * Provides a view content that also acts as a permission-aware, data-bound control by holding four
 * lists of DesignAction for load, activation, reload and data refresh, plus key, value and
 * data-source settings. Nearly every member is plain storage with no logic, so whatever reads
 * these values decides how they are used. Only MCVisible and MCEnabled pass through to the base
 * view's Visible and Enabled. The constructor builds the components container in
 * InitializeComponent, and Dispose releases it.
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
    public class FrmRunTemplate :DefaultViewContent,IPurviewControl,IBaseControl
    {
        /// <summary>
        /// Each of the four action lists starts as an empty list, not null; a setter can replace it
        /// with any list or with null, and the getter then returns exactly that value.
        /// </summary>
        private List<DesignAction> _loadActionList = new List<DesignAction>();

        private List<DesignAction> _activatedActionList = new List<DesignAction>();

        private List<DesignAction> _reloadActionList = new List<DesignAction>();

        private List<DesignAction> _refreshDataActionList = new List<DesignAction>();

        private bool _isValid = true;

        private bool _isEventValid = true;

        private bool _bHaveAction = false;

        private IContainer components = null;

        public FrmRunTemplate()
        {
            InitializeComponent();
        }

        #region IPurviewControl

        [DefaultValue(null)]
        public List<DesignAction> LoadActionList
        {
            get
            {
                return _loadActionList;
            }
            set
            {
                _loadActionList = value;
            }
        }


        [DefaultValue(null)]
        public List<DesignAction> ActivatedActionList
        {
            get
            {
                return _activatedActionList;
            }
            set
            {
                _activatedActionList = value;
            }
        }

        [DefaultValue(null)]
        public List<DesignAction> ReloadActionList
        {
            get
            {
                return _reloadActionList;
            }
            set
            {
                _reloadActionList = value;
            }
        }

        [DefaultValue(null)]
        public List<DesignAction> RefreshDataActionList
        {
            get
            {
                return _refreshDataActionList;
            }
            set
            {
                _refreshDataActionList = value;
            }
        }

        /// <summary>
        /// Returns the container created in InitializeComponent, so it is non-null once the
        /// constructor has run and is the same object that Dispose releases.
        /// </summary>
        public IContainer Container
        {
            get
            {
                return components;
            }
        }

        public bool BHaveAction
        {
            get
            {
                return _bHaveAction;
            }
            set
            {
                _bHaveAction = value;
            }
        }
        #endregion


        #region IBaseControl

        /// <summary>
        /// The IBaseControl members from here through DbOptionType are auto-properties with no
        /// validation or change notification; they only hold what callers assign and start at their
        /// type defaults (null or false).
        /// </summary>
        public string MCKey
        {
            get;
            set;
        }

        public object MCValue
        {
            get;
            set;
        }

        public bool MCSyschronousData
        {
            get;
            set;
        }

        public IBaseControl MCRoot
        {
            get;
            set;
        }
        public string MCDataSourceID { get; set; }
        public MCDataSource MCDataSource
        {
            get;
            set;
        }

        public bool IsDbControl { get; set; }
        public string InitDataSource { get; set; }
        public string ActionDataSource { get; set; }
        public Object BindDataSource { get; set; }
        public DbOptionTypes DbOptionType
        {
            get;
            set;
        }
        /// <summary>
        /// MCVisible and MCEnabled keep no state of their own; they read and write base.Visible and
        /// base.Enabled, so a change made through the base members shows up here as well.
        /// </summary>
        public bool MCVisible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
            }
        }

        public bool MCEnabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                base.Enabled = value;
            }
        }

        /// <summary>
        /// IsValid and IsEventValid start true and are plain flags that nothing in this class
        /// changes.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return _isValid;
            }
            set
            {
                _isValid = value;
            }
        }

        public bool IsEventValid
        {
            get
            {
                return _isEventValid;
            }
            set
            {
                _isEventValid = value;
            }
        }
        /// <summary>
        /// When true, ExecuteAction appends the permission action to LoadActionList the first time
        /// it runs for this screen.
        /// </summary>
        public bool MCPurview
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// The container is disposed only when disposing is true, which is an explicit Dispose call
        /// and not finalization; base.Dispose runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The container is created before the layout settings are applied, with font-based scaling
        /// at 6x12 and a 584x362 client area; ResumeLayout(false) applies them without forcing an
        /// immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 362);
            this.ResumeLayout(false);
        }
    }
}
