using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Control
{
    /// <summary>
    /// 下载完成提示
    /// </summary>
    public class Tips : Form
    {
        /// <summary>
        /// These fields are read only once, in OnLoad. They must be set before the form is shown,
        /// because later changes do not update the label.
        /// </summary>
        public string FilePath = "";
        public List<double> SpeedList = new List<double>();
        public int Time = 0;
        public string _Name = "";

        protected override void OnLoad(System.EventArgs e)
        {
            Text = "下载完成";
            Size = new System.Drawing.Size(420, 150);
            StartPosition = FormStartPosition.Manual;
            // Puts the window in the bottom-right corner of the primary screen's working area,
            // which leaves out the taskbar.
            Location = new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Right - Width, Screen.PrimaryScreen.WorkingArea.Bottom - Height);
            // An empty SpeedList shows 0, because Average throws on an empty sequence.
            Controls.Add(new Label
            {
                Name = "Info",
                Dock = DockStyle.Fill,
                Text = string.Format("{0}\r\n用时 : {1} 秒\r\n平均速度 : {2}/s\r\n{3}", _Name, Time, Common.NewC.FormatSize(SpeedList.Count > 0 ? SpeedList.Average() : 0), FilePath),
            });
            base.OnLoad(e);
        }
    }
}
