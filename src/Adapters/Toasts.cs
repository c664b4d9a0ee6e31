/*
 * Shows a message as a toast through the toolkit. The source label is picked by language and the
 * kind by the mistake flag. The page status is refreshed every time, even when the text is empty
 * and no toast is requested.
 */
using System;
using ExiledToolkit;
using static NeighborBasket.Core.Texts;

namespace NeighborBasket.Adapters;

// Shows a message as a toast through Exiled's Toolkit, then refreshes the page's status.
internal sealed class Toasts
{
    private readonly WebPage _page;
    private readonly Action<string> _log;

    public Toasts(WebPage page, Action<string> log)
    {
        _page = page;
        _log = log;
    }

    public void Show(string? text, bool isMistake, bool isChinese)
    {
        if (!string.IsNullOrEmpty(text)
            && ExiledToolkit.Toasts.Show(new ToastRequest(Source.Pick(isChinese), text!) { Kind = isMistake ? ToastKind.Warning : ToastKind.Info }).IsNone)
        {
            _log("a toast was not shown: " + text);
        }
        _page.Status();
    }
}
