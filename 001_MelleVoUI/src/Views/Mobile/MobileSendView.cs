using Avalonia.Controls;
using MelleVo.UI.Controls;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// The Send tab: the Send page (recipient, amount, review, the password step, the QR scan, a
/// recipient handed over by the address book), fitted once to the phone's width.
/// </summary>
public class MobileSendView : UserControl
{
    public MobileSendView()
    {
        var page = new SendView();
        MobileFit.Apply(page, 0.66, 400);
        Content = page;
    }
}
