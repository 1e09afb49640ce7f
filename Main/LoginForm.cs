using System;
using System.Drawing;
using System.Windows.Forms;

namespace Main
{
    /// <summary>
    /// 登录：验证码、用户名、密码，登录后由主窗口显示账号
    /// </summary>
    public class LoginForm : Form
    {
        readonly Action SignedIn;
        readonly TextBox UserName = new TextBox { Name = "UserName", Location = new Point(80, 15), Width = 190 };
        readonly TextBox Password = new TextBox { Name = "Password", Location = new Point(80, 50), Width = 190, UseSystemPasswordChar = true };
        readonly TextBox Code = new TextBox { Name = "Code", Location = new Point(80, 85), Width = 90 };
        readonly PictureBox Captcha = new PictureBox { Name = "Captcha", Location = new Point(180, 80), Size = new Size(90, 30), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
        readonly Button OK = new Button { Name = "OK", Text = "登录", Location = new Point(195, 125) };

        public LoginForm(Action signedIn)
        {
            SignedIn = signedIn;
            Text = "登录";
            ClientSize = new Size(290, 165);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "用户名", Location = new Point(15, 18), AutoSize = true });
            Controls.Add(new Label { Text = "密码", Location = new Point(15, 53), AutoSize = true });
            Controls.Add(new Label { Text = "验证码", Location = new Point(15, 88), AutoSize = true });
            Controls.AddRange(new System.Windows.Forms.Control[] { UserName, Password, Code, Captcha, OK });
            AcceptButton = OK;
            Captcha.Click += (s, e) => LoadCaptcha();
            OK.Click += OK_Click;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadCaptcha();
        }

        void LoadCaptcha()
        {
            try
            {
                Captcha.Image = Dal.bi.Login.getVerCodeImage();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "验证码获取失败：" + ex.Message, "提示");
            }
        }

        void OK_Click(object sender, EventArgs e)
        {
            try
            {
                Dal.Bilibili.Login(UserName.Text, Password.Text, Code.Text);
                Close();
                SignedIn();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "登录失败：" + ex.Message, "提示");
                LoadCaptcha();
            }
        }
    }
}
