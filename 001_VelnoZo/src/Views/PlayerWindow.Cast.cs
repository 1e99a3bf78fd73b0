using System.Windows.Controls;
using VelnoZo.Core;

namespace VelnoZo.Views;

public partial class PlayerWindow
{
    private MenuItem? _castMenuItem;

    // 投屏：本机文件由投屏窗临时开局域网地址，http 链接直接交给电视；投不了的说清原因。
    private void ShowCast()
    {
        var offer = CastOffer.ForItem(CurrentItem());
        if (offer.Kind is CastOfferKind.None or CastOfferKind.Unsupported or CastOfferKind.Missing)
        {
            DarkNoticeWindow.Show(this, "投屏", offer.Message, "知道了");
            return;
        }
        ShowAbovePlayer(() => new CastWindow(offer) { Owner = this }.ShowDialog());
    }
}
