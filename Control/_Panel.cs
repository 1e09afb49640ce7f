using System.Drawing;
using System.Windows.Forms;
using DSkin.Controls;

namespace Control
{
    public class _Panel : DSkinPanel
    {
        /// <summary>
        /// 新建标签，放在面板高度的 Top 比例处；Center 为 true 时水平居中
        /// </summary>
        protected DSkinLabel _CreateLabel(string Name, string Text, double Top, bool Center, float FontSize, Cursor Cursor)
        {
            DSkinLabel label = new DSkinLabel();
            label.Name = Name;
            label.Text = Text;
            label.Font = new Font("微软雅黑", FontSize);
            // Top is a fraction of the panel's height at creation time. For example, 0.5 on a
            // 200-pixel panel gives 100. Later resizes do not move it.
            label.Top = (int)(Height * Top);
            if (Cursor != null) label.Cursor = Cursor;
            if (Center)
            {
                // Centering runs again each time the label's size changes, using the panel's width
                // at that moment. The label is not added to Controls here.
                label.SizeChanged += (s, e) => label.Left = (Width - label.Width) / 2;
            }
            return label;
        }
    }
}
