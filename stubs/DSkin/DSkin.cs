// Stand-in for the DSkin skin library, which no package registry serves: thin subclasses of the
// Windows Forms controls with only the members this program uses. The skin properties of the
// context menu are kept and not drawn.
using System.Drawing;
using System.Windows.Forms;

namespace DSkin.Common
{
    public enum RoundStyle { None, All }
}

namespace DSkin.Controls
{
    using DSkin.Common;

    public class DSkinBorders
    {
        public Color BottomColor { get; set; } = Color.Transparent;
    }

    public class DSkinPanel : Panel
    {
        public DSkinBorders Borders { get; } = new DSkinBorders();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Borders.BottomColor))
            {
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }
    }

    public class DSkinLabel : Label
    {
        public DSkinLabel()
        {
            AutoSize = true;
            BackColor = Color.Transparent;
        }
    }

    public class DSkinPictureBox : PictureBox { }

    public class DSkinTabControl : TabControl { }

    public class DSkinContextMenuStrip : ContextMenuStrip
    {
        public Color Arrow { get; set; }
        public Color Back { get; set; }
        public int BackRadius { get; set; }
        public Color Base { get; set; }
        public Color DropDownImageSeparator { get; set; }
        public Color Fore { get; set; }
        public Color HoverFore { get; set; }
        public bool ItemAnamorphosis { get; set; }
        public Color ItemBorder { get; set; }
        public bool ItemBorderShow { get; set; }
        public Color ItemHover { get; set; }
        public Color ItemPressed { get; set; }
        public int ItemRadius { get; set; }
        public RoundStyle ItemRadiusStyle { get; set; }
        public Color ItemSplitter { get; set; }
        public RoundStyle RadiusStyle { get; set; }
        public bool SkinAllColor { get; set; }
        public bool TitleAnamorphosis { get; set; }
        public Color TitleColor { get; set; }
        public int TitleRadius { get; set; }
        public RoundStyle TitleRadiusStyle { get; set; }
    }
}
