using System.Drawing;
using Forms = System.Windows.Forms;

namespace VelnoZo.Views;

// 托盘菜单（WinForms）的深色画法，颜色与 DarkMenus 一致。
public sealed class DarkMenuRenderer : Forms.ToolStripProfessionalRenderer
{
    private static readonly Color Back = Color.FromArgb(0x1C, 0x1F, 0x25);
    private static readonly Color Hover = Color.FromArgb(0x2F, 0x34, 0x3D);
    private static readonly Color Edge = Color.FromArgb(0x2A, 0x2D, 0x33);
    private static readonly Color Ink = Color.FromArgb(0xE8, 0xE8, 0xE8);

    public static Forms.ToolStripRenderer Shared { get; } = new DarkMenuRenderer();

    private DarkMenuRenderer() : base(new DarkColors())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderItemText(Forms.ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Ink : Color.Gray;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(Forms.ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Ink;
        base.OnRenderArrow(e);
    }

    private sealed class DarkColors : Forms.ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Edge;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Edge;
        public override Color SeparatorLight => Edge;
    }
}
