/*
 * Sends the embedded page script into the game's web view and drives it with short JavaScript
 * calls. Every call goes through Run, which needs the web view to exist and logs only the first
 * failure. Install sends the script. KeepInstalled is meant to be called repeatedly with the
 * current time, and every two seconds it probes the page, which posts a noscript message if the
 * script is gone. The remaining calls are guarded with &&, so they do nothing when the page lacks
 * the script.
 */
using Vuplex.WebView;
using NeighborBasket.Core;
using GameCore.HotUpdate.ReduxUI;

namespace NeighborBasket.Adapters;

/// <summary>
/// The web UI page. This class sends the embedded page script (page.js) to
/// the web UI, checks at intervals whether the page still has it, and sends
/// the mod's state to it as payloads.
/// </summary>
internal sealed class WebPage(Action<string> log) {
    private const float CheckSeconds = 2f;
    private const string ScriptResource = "NeighborBasket.page.js";
    // When the page has lost the script, the page reports this through the vuplex bridge.
    private const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|neighborbasket|noscript')";
    private readonly Action<string> _log = log;
    private string? _script;
    private float _nextCheckAt;
    private bool _hasReportedRunFailure;

    public void KeepInstalled(float now) {
        // Throttles the probe. With now at 10, the next probe runs no earlier than 12. Because
        // _nextCheckAt starts at 0, the first call probes for any non-negative now.
        if (now < _nextCheckAt) return;
        _nextCheckAt = now + CheckSeconds;
        // || short-circuits: when the script's global object exists, nothing else runs; otherwise
        // the page posts the noscript message.
        Run("window.__slneighborbasket||" + NoScriptReply);
    }

    public void Install() {
        // Script() is evaluated before Run, so a missing resource throws here rather than being
        // caught by Run's handler.
        if (Run(Script())) _log("page script sent to the web UI");
    }

    public void Status() => Run("window.__slneighborbasket&&window.__slneighborbasket.status();");

    public void Setup(bool showFill, bool showCallBack, bool showPutAway, bool showApp, bool isChinese) {
        // Builds a JavaScript object literal of four visibility flags and the labels. isChinese
        // picks each label's text, and JsText.Literal turns it into a literal.
        Run("window.__slneighborbasket&&window.__slneighborbasket.setup({fill:" + Bool(showFill)
            + ",callBack:" + Bool(showCallBack) + ",putAway:" + Bool(showPutAway) + ",app:" + Bool(showApp)
            + ",fillLabel:" + JsText.Literal(Texts.FillButton.Pick(isChinese))
            + ",fillTitle:" + JsText.Literal(Texts.FillTitle.Pick(isChinese))
            + ",callBackLabel:" + JsText.Literal(Texts.CallBackButton.Pick(isChinese))
            + ",callBackTitle:" + JsText.Literal(Texts.CallBackTitle.Pick(isChinese))
            + ",putAwayLabel:" + JsText.Literal(Texts.PutAwayButton.Pick(isChinese))
            + ",putAwayTitle:" + JsText.Literal(Texts.PutAwayTitle.Pick(isChinese))
            + ",appLabel:" + JsText.Literal(Texts.AppTile.Pick(isChinese))
            + ",stationLabel:" + JsText.Literal(Texts.StationButton.Pick(isChinese))
            + ",gameLabel:" + JsText.Literal(Texts.GameScreen.Pick(isChinese)) + "})");
    }

    /// <summary>
    /// json is spliced in unchanged, so it must already be a valid JavaScript expression. The same
    /// holds for Hud and Station.
    /// </summary>
    public void App(string json) => Run("window.__slneighborbasket&&window.__slneighborbasket.app(" + json + ")");

    public void Hud(string json) => Run("window.__slneighborbasket&&window.__slneighborbasket.hud(" + json + ")");

    public void Station(string json) => Run("window.__slneighborbasket&&window.__slneighborbasket.station(" + json + ")");

    private static string Bool(bool value) => value ? "true" : "false";

    private bool Run(string javaScript) {
        // Any missing link in this chain yields null, and Run then returns false without logging
        // anything.
        var view = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (view is null) return false;
        try {
            // No result callback is needed.
            view.ExecuteJavaScript(javaScript, null);
            return true;
        } catch (Exception ex) {
            // Report the first failure only.
            if (!_hasReportedRunFailure) {
                _log("could not run script in the web UI (reported once): " + ex.Message);
            }
            // Set after the check, so later failures stay silent but still return false.
            _hasReportedRunFailure = true;
            return false;
        }
    }

    private string Script() {
        // The resource is read once and cached in _script, so later Install calls reuse the same
        // text.
        if (_script is not null) return _script;
        using var stream = typeof(WebPage).Assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new InvalidOperationException(ScriptResource + " is not embedded");
        using var reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
