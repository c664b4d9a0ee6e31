/*
 * Enables the web UI layer's keyboard for as long as a claim is held, and remembers the setting
 * from before the claim so that Release can restore it.
 */
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;

namespace NeighborBasket.Adapters;

/// <summary>
/// Turns on the web UI layer's keyboard while claimed. Release puts back what
/// was set before the claim.
/// </summary>
internal sealed class WebKeyboard {
    private bool? _wasEnabled;
    public bool IsClaimed => _wasEnabled.HasValue;

    public void Claim() {
        var layer = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer();
        if (layer is null) return;
        // ??= keeps only the first saved value, so a second Claim does not record true and Release
        // still restores the pre-claim setting.
        _wasEnabled ??= layer.IsKeyboardEnabled;
        layer.SetKeyboardEnabled(true);
        ImeGuard.SetEnabled(true);
    }

    public void Release() {
        if (_wasEnabled is not { } was) return;
        _wasEnabled = null;
        GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.SetKeyboardEnabled(was);
        ImeGuard.SetEnabled(false);
    }
}
