/*
 * Modal login dialog. OK checks the name and password with SignIn.Check and, on success, records
 * the name as the current user and closes with DialogResult.OK. Cancel and Escape close with
 * DialogResult.Cancel through the button's DialogResult and CancelButton. A failed check only
 * shows a message and keeps the dialog open.
 */
using System;
using System.Windows.Forms;
using Zenrolor.Basic;
using Zenrolor.Controls.Default;

namespace Zenrolor.Gui.Common
{
    /// <summary>
    /// 登录验证窗体：受权限控制的画面或按钮在执行前要求登录
    /// </summary>
    public class FrmSysLogin : Form
    {
        private FrmRunTemplate _form;
        private MCButton _button;
        private TextBox txtUserName;
        private TextBox txtPassword;
        private Label lblMessage;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// form may be null; the title then stays "登录" from InitializeComponent.
        /// </summary>
        public FrmSysLogin(FrmRunTemplate form, MCButton button)
        {
            _form = form;
            _button = button;
            InitializeComponent();
            if (_form != null)
            {
                this.Text = "登录 - " + _form.Text;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Only the user name must be non-empty; an empty password still goes to SignIn.Check.
            if (string.IsNullOrEmpty(txtUserName.Text))
            {
                lblMessage.Text = "请输入用户名";
                return;
            }
            //通过登录服务验证用户
            if (!SignIn.Check(txtUserName.Text, txtPassword.Text))
            {
                lblMessage.Text = "用户名或密码错误";
                return;
            }
            // The login name fills both UserID and UserName of the shared UserInfo, so any later
            // reader of UserInfo.Instance sees this user.
            UserInfo.Instance.UserID = txtUserName.Text;
            UserInfo.Instance.UserName = txtUserName.Text;
            // Setting DialogResult on a form shown with ShowDialog closes it and returns OK to the
            // caller. AcceptButton lets Enter reach this handler too.
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.txtUserName = new TextBox();
            this.txtPassword = new TextBox();
            this.lblMessage = new Label();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            Label lblUserName = new Label { Text = "用户名", AutoSize = true, Location = new System.Drawing.Point(20, 23) };
            Label lblPassword = new Label { Text = "密码", AutoSize = true, Location = new System.Drawing.Point(20, 53) };
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.SetBounds(80, 20, 140, 21);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.SetBounds(80, 50, 140, 21);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.SetBounds(20, 80, 200, 20);
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "确定";
            this.btnOK.SetBounds(20, 110, 90, 25);
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "取消";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.SetBounds(130, 110, 90, 25);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(240, 150);
            this.Controls.AddRange(new Control[] { lblUserName, lblPassword, this.txtUserName, this.txtPassword, this.lblMessage, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "登录";
            this.ResumeLayout(false);
        }
    }
}
