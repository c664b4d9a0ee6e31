/*
 * Drives the basket add-on once per frame from Update, which runs its steps in a fixed order. It
 * keeps the page installed, follows the game's language each second and sets the page up again
 * when the language changes. It drains the page's commands, then finishes a pending fill once its
 * stacks have landed or its deadline has passed. It shows a requested station only after that,
 * checks warnings every five seconds, and polls the basket and gift log every second. Prints and
 * caches keep unchanged data from being sent twice, failure flags switch parts off until the next
 * start, and two origin maps let stacks be walked back where they came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate.Battle.Logic;
using NeighborBasket.Core;
using Texts = NeighborBasket.Core.Texts;

namespace NeighborBasket.Adapters;

/// <summary>
/// Holds all session state for one run, and is driven only through Update and Resetup from outside;
/// every timed check compares against the shared Now clock.
/// </summary>
internal sealed class BasketSession
{
    /// <summary>
    /// Five seconds between warning checks; SetBasket, Resetup and a language change zero the next
    /// check time so it runs on the next update instead.
    /// </summary>
    private const float WarningCheckSeconds = 5f;
    private const float GiftPollSeconds = 1f;
    private const float LanguageCheckSeconds = 1f;
    /// <summary>
    /// How long a fill waits after placing whole stacks before FillWait may give up and the parts
    /// are moved anyway.
    /// </summary>
    private const float FillWaitSeconds = 0.6f;
    /// <summary>
    /// The category Names fills in with the Food text when the game supplies no name for it.
    /// </summary>
    private const int StapleCategory = FillPlan.FoodCategory;
    /// <summary>
    /// Seed for the phone app print; SendApp mixes the journal version, need line, warning hours,
    /// language and basket into it.
    /// </summary>
    private const ulong AppPrintStart = Print.Start;

    /// <summary>
    /// Started once for the type, so every scheduled time in the session is measured in seconds
    /// since this point.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    private readonly BasketGame _game;
    private readonly GiftJournal _journal;
    private readonly WebPage _page;
    private readonly Toasts _toasts;
    private readonly Action<string> _log;
    /// <summary>
    /// Claimed when a page field takes focus and released on blur or when the page loses its
    /// script.
    /// </summary>
    private readonly WebKeyboard _keyboard = new();
    /// <summary>
    /// Passed to Warnings.Check so each warning toasts once; cleared outside a battle so the same
    /// warning can toast again in the next one.
    /// </summary>
    private readonly HashSet<string> _shownWarnings = new();
    /// <summary>
    /// Decides whether a station body is sent, replayed or skipped; PushStation and a language
    /// change make it forget what it sent.
    /// </summary>
    private readonly StationFeed _feed = new();

    /// <summary>
    /// Starts at zero, so the first update reads the language and primes the station at once.
    /// </summary>
    private float _nextLanguageCheckAt;

    // The warnings read the need state whether or not anyone looks at the neighbor app, so the
    // app's button can never be what turns them on or off.
    private float _nextWarningCheckAt = 0.5f;
    /// <summary>
    /// The first basket and gift poll comes a quarter second in, a little before the first warning
    /// check.
    /// </summary>
    private float _nextGiftPollAt = 0.25f;

    /// <summary>
    /// Copied into a local at the top of each update so every step of that update uses the same
    /// language.
    /// </summary>
    private bool _isChinese;

    // The game's language key, worked out from what the game shows.
    private string? _languageKey;

    // What the page was last told about the language.
    private bool? _lastIsChinese;

    // A reading that fails is said once and left off until the next start.
    private bool _hasWarningsFailed;
    private bool _hasGiftLogFailed;
    private bool _hasReportedWeight;
    private bool _hasStationFailed;

    // The world the basket was already read in, so the first station is read into the cache before
    // it is asked for and a world that reads nothing is not read again every tick.
    private IntPtr _primedWorld;

    // The fill that is playing: the moves and the short wait before the toast that says how it went.
    private PendingFill? _pendingFill;

    // A station has been asked for and is shown in a later update, once no fill is pending.
    private bool _isStationWanted;
    /// <summary>
    /// Stays true if any station request since the last show asked for a fresh copy, even when a
    /// later request did not.
    /// </summary>
    private bool _isStationFresh;

    // The last plan and its cache key: the same basket, wish, goal, share, weight and ownership
    // plans the same result, so the plan is read once until one of them changes.
    private ulong? _planKey;
    /// <summary>
    /// Only the goal plan from Plan is cached; MaxPlan is worked out every time.
    /// </summary>
    private FillResult? _planCache;

    // The last HUD push, so it is only pushed when it changes.
    private string? _lastHud;

    // A basket that will not read fails once: its status and the gift log are off until the next
    // start, rather than a log entry every second.
    private bool _hasBasketFailed;

    // The basket right now, what it holds and whether it is away, refreshed every second, and the
    // last neighbor app state sent so a basket that stands still is not sent every second.
    private BasketState? _basket;
    /// <summary>
    /// Empty when the home basket id is zero; handed to the gift journal as the basket's contents.
    /// </summary>
    private string _basketContents = "";
    private ulong? _lastAppPrint;
    /// <summary>
    /// Take looks here first, by item id; the config map keeps the last owner seen for each config
    /// and is the fallback when the id is unknown.
    /// </summary>
    private readonly Dictionary<long, long> _originById = new();
    private readonly Dictionary<int, long> _originByConfig = new();

    /// <summary>
    /// The settings below are read every time they are used, so a change takes effect on the next
    /// command or check without a restart.
    /// </summary>
    public bool ShowFill { get; set; } = true;
    public int FillGoal { get; set; } = 80;
    /// <summary>
    /// A percentage handed to FillPlan.Limits as the fill share.
    /// </summary>
    public int FillShare { get; set; } = 30;
    public bool ShowPutAway { get; set; } = true;
    public bool ShowApp { get; set; } = true;
    public bool AreWarningsOn { get; set; } = true;
    public bool WarnStreak { get; set; } = true;
    /// <summary>
    /// The warning horizon in hours, used by the warnings, the HUD alert, the station and the app;
    /// it is also part of the station and app prints.
    /// </summary>
    public int WarnHours { get; set; } = 12;
    public bool ShowHudAlert { get; set; } = true;
    public bool ShowBasketOnHud { get; set; } = true;

    /// <summary>
    /// Off by default, so CallBack does nothing and the page is told not to show the button until
    /// this is set.
    /// </summary>
    public bool ShowCallBack { get; set; }

    public BasketSession(BasketGame game, GiftJournal journal, WebPage page, Toasts toasts,
        Action<string> log)
    {
        _game = game;
        _journal = journal;
        _page = page;
        _toasts = toasts;
        _log = log;
    }

    // The page is set up again on the next update, and the warnings are checked at once.
    public void Resetup()
    {
        // A null never equals the current language, so the next Update calls Setup again.
        _lastIsChinese = null;
        _nextWarningCheckAt = 0f;
    }

    public void Update()
    {
        float now = Now;
        // Runs every frame, before anything else, so the commands read later come from an
        // installed page.
        _page.KeepInstalled(now);
        if (now >= _nextLanguageCheckAt)
        {
            _nextLanguageCheckAt = now + LanguageCheckSeconds;
            FollowLanguage();
            // Runs at the language cadence; its own pointer check makes all but the first call for
            // a world cheap.
            PrimeStation();
        }

        bool chinese = _isChinese;
        if (_lastIsChinese != chinese)
        {
            _lastIsChinese = chinese;
            Setup(chinese);
        }

        // All queued commands are handled before the fill check, so a fill started here is not
        // finished in the same update, because its deadline is still ahead.
        while (PageMessages.TryTake(out var command))
            Handle(command, chinese);
        // The fill is finished when FillWait judges that the placed ids show up among the basket's
        // current items, or when now reaches the deadline.
        if (_pendingFill != null && FillWait.IsDone(_pendingFill.Placed, _game.BasketItemIds(_pendingFill.BasketId),
                now, _pendingFill.Deadline))
        {
            var pending = _pendingFill;
            // Cleared before finishing so a throw in FinishFill is not retried on every update,
            // and a new fill can start.
            _pendingFill = null;
            FinishFillGuarded(pending);
        }

        // A station asked for while a fill plays waits for it, so the page sees the basket after
        // the fill rather than halfway through.
        if (_isStationWanted && _pendingFill == null)
        {
            // Read before both flags are cleared, since ShowStation needs it afterwards.
            bool fresh = _isStationFresh;
            _isStationWanted = false;
            _isStationFresh = false;
            ShowStation(fresh, chinese);
        }

        if (now >= _nextWarningCheckAt)
        {
            _nextWarningCheckAt = now + WarningCheckSeconds;
            CheckWarnings(chinese);
        }

        if (now >= _nextGiftPollAt)
        {
            _nextGiftPollAt = now + GiftPollSeconds;
            // The basket is polled first because PollGifts hands the journal the _basket and
            // _basketContents this call has just refreshed.
            PollBasket();
            PollGifts();
        }
    }

    // The game's language, worked out from what the game itself shows.
    private void FollowLanguage()
    {
        // The key and the Chinese flag are read again every second and passed on to the game
        // adapter whether or not they changed.
        string key = GameLanguage.Key();
        _isChinese = GameLanguage.IsChinese();
        _game.SetLanguage(key);
        // The first reading only records the key; nothing was sent in another language yet, so
        // nothing is reset.
        if (_languageKey == null || key == _languageKey)
        {
            _languageKey = key;
            return;
        }

        // The language changed mid session: everything sent in the old language is sent again.
        _languageKey = key;
        // The station feed, app print, HUD and plan cache are all dropped, so each is rebuilt with
        // the new language's text.
        _feed.Forget();
        _lastAppPrint = null;
        _lastHud = null;
        _planKey = null;
        _nextWarningCheckAt = 0f;
    }

    // Home storage is read once for each battle world that has a leading role, so the first basket
    // station opens from a filled cache.
    private void PrimeStation()
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        // A world without a leading role is not recorded, so a world that is still loading is
        // tried again on the next second.
        if (world == null || world.Pointer == _primedWorld || world._AgentManager?.GetLeadingRole() == null) return;
        // Recorded before reading, so a world whose read throws is not read again every second.
        _primedWorld = world.Pointer;
        try
        {
            long home = _game.HomeBasketId();
            // A home basket id of zero means there is nothing to read yet.
            if (home != 0) _game.ReadStock(home);
        }
        catch (Exception e)
        {
            // The first station is read when the page asks and the cache catches up then.
            _log($"reading home storage ahead of the first basket station failed, it is read when the station opens: {e.Message}");
        }
    }

    private void Setup(bool isChinese)
    {
        // The put-away button is offered only when both the setting is on and Storage Hub is
        // there.
        _page.Setup(ShowFill, ShowCallBack, ShowPutAway && StorageHubLink.IsAvailable, ShowApp, isChinese);
    }

    private void Handle(PageCommand command, bool isChinese)
    {
        switch (command)
        {
            // A fill that did not start, for example a closed basket or no picks, leaves no
            // pending fill, so the station is pushed now; a started fill pushes it from
            // FinishFill.
            case PageCommand.Fill: Guarded(command, isChinese); if (_pendingFill == null) PushStation(); break;
            case PageCommand.CallBack or PageCommand.PutAway: Guarded(command, isChinese); PushStation(); break;
            // These commands push the station themselves where they change the basket, or do not
            // touch it at all.
            case PageCommand.App or PageCommand.Add or PageCommand.Take or PageCommand.TakeAll or PageCommand.BreakDown:
                Guarded(command, isChinese); break;
            // Only flags are set here; reading the save waits for the update step that shows the
            // station.
            case PageCommand.Station s:
                // The station is shown in a later update: the save is not read here.
                _isStationWanted = true;
                if (s.IsFresh) _isStationFresh = true;
                break;
            case PageCommand.Ready:
                _log("page script ready");
                Setup(isChinese);
                // The fresh page has none of what was sent before: the app is sent again and the
                // HUD pushed again.
                _lastAppPrint = null;
                // The cached HUD is sent straight to the page, bypassing ShowHud, because ShowHud
                // would skip an unchanged string.
                if (_lastHud != null) _page.Hud(_lastHud);
                break;
            case PageCommand.NoScript:
                // the page was rebuilt without the script: the keyboard is released and the script
                // installed again
                _keyboard.Release();
                _page.Install();
                break;
            // This case must come before the plain Focus case, which catches focus lost.
            case PageCommand.Focus { IsOn: true }: _keyboard.Claim(); break;
            case PageCommand.Focus: _keyboard.Release(); break;
            // Anything the page sends that has no command is only logged.
            case PageCommand.Unknown unknown: _log("page says: " + unknown.Text); break;
        }
    }

    // A failure in one command is reported, not lost; the next command carries on.
    private void Guarded(PageCommand command, bool isChinese)
    {
        // Each command gets its own try, so a throw becomes a log line and a failure toast and the
        // loop in Update goes on with the next command.
        try
        {
            switch (command)
            {
                case PageCommand.Fill fill: Fill(fill.IsMax, isChinese); break;
                case PageCommand.CallBack: CallBack(isChinese); break;
                case PageCommand.PutAway: PutAway(isChinese); break;
                case PageCommand.App app: SendApp(app.IsFresh, isChinese); break;
                case PageCommand.Add add: Add(add, isChinese); break;
                case PageCommand.Take take: Take(take, isChinese); break;
                case PageCommand.TakeAll: TakeAll(isChinese); break;
                case PageCommand.BreakDown: BreakDown(isChinese); break;
            }
        }
        catch (Exception e)
        {
            _log($"{What(command)} failed: {e}");
            _toasts.Show(Texts.Failed.Pick(isChinese), isMistake: true, isChinese);
        }
    }

    /// <summary>
    /// Gives log text for each command, so a failure line names the command that threw.
    /// </summary>
    private static string What(PageCommand command) => command switch
    {
        PageCommand.Fill => "fill",
        PageCommand.CallBack => "call back",
        PageCommand.PutAway => "put away",
        PageCommand.App => "phone app",
        PageCommand.Add => "add",
        PageCommand.Take => "take",
        PageCommand.TakeAll => "to bag",
        PageCommand.BreakDown => "break down",
        _ => "page command",
    };

    // Whole stacks are placed now; parts are moved once the placed stacks have landed.
    private void Fill(bool isMax, bool isChinese)
    {
        // One fill at a time: a second Fill while one is pending is dropped without a toast.
        if (_pendingFill != null) return;
        var screen = _game.OpenBasket();
        if (screen == null)
        {
            _toasts.Show(Texts.NotOpen.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        // A null stock means the station could not be read, which is reported as a plain failure
        // rather than a closed basket.
        var stock = ReadStock(screen.BasketId);
        if (stock == null)
        {
            _toasts.Show(Texts.Failed.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        // A max fill ignores the goal and the plan cache; a goal fill may return the cached plan
        // when nothing in its key changed.
        var plan = isMax ? MaxPlan(screen, stock) : Plan(screen, stock);
        // Only whole stacks are placed here; part stacks are moved in FinishFill, after the placed
        // stacks have been given time to land.
        foreach (var pick in plan.Picks.Where(pick => !pick.IsPart))
            BasketGame.PlaceAt(pick, screen.BasketId);
        _log($"fill{(isMax ? " max" : $" to {FillGoal}, stage needs {screen.Wish.StageLeft}")}" +
             $" share {FillShare}%: wish [{string.Join(",", screen.Wish.Categories)}]" +
             $" crisis {screen.Wish.CrisisCategory?.ToString() ?? "-"} dying {screen.Wish.IsDying}, " +
             $"{stock.Station.Sources.Count} stacks at hand, " +
             $"basket {stock.Station.Cols}x{stock.Station.Rows} holding {stock.Station.InBasket.Count}, " +
             $"weight {stock.Station.UsedWeight}/{stock.Station.MaxWeight}, " +
             $"picked {string.Join(",", plan.Picks.Select(pick => $"{pick.Item.ConfigId}x{pick.Item.Count}{(pick.IsPart ? "p" : "")}@{pick.X},{pick.Y}w{pick.Weight}v{pick.Item.Value}"))}, " +
             $"missing [{string.Join(",", plan.Missing)}], gain {plan.Gain}, stop {plan.Stop}");
        // An empty plan still gets the outcome text, shown as a mistake, with nothing counted
        // short.
        if (plan.Picks.Count == 0)
        {
            _toasts.Show(Texts.Outcome(plan, 0, Names(screen, isChinese), isChinese),
                isMistake: true, isChinese);
            return;
        }

        // Origins are remembered for part picks as well, so Take can return what MoveUnits later
        // brings in.
        foreach (var pick in plan.Picks)
            Remember(pick.Item.ItemId, pick.Item.ConfigId, pick.Item.OwnerId);
        var placed = plan.Picks.Where(pick => !pick.IsPart).Select(pick => pick.Item.ItemId).ToList();
        // The deadline is the present time plus FillWaitSeconds, for example 10.0 s becomes 10.6
        // s, after which FillWait lets the fill finish even if stacks are missing.
        _pendingFill = new PendingFill(screen.BasketId, plan, placed, Names(screen, isChinese), isChinese,
            Now + FillWaitSeconds);
    }

    private void FinishFillGuarded(PendingFill pending)
    {
        try
        {
            FinishFill(pending);
        }
        catch (Exception e)
        {
            _log($"fill check failed: {e}");
            _toasts.Show(Texts.Failed.Pick(pending.IsChinese), isMistake: true, pending.IsChinese);
        }
    }

    // Counts the placed stacks that did not land, moves the parts, and says how the fill went, with
    // the basket's satiety against the need while she is struggling.
    private void FinishFill(PendingFill pending)
    {
        // The basket is read again here, after the wait, so short counts the whole stacks that are
        // not in it now.
        var held = _game.BasketItemIds(pending.BasketId);
        int shortStacks = pending.Plan.Picks.Count(pick => !pick.IsPart && !held.Contains(pick.Item.ItemId));
        // A part is moved unit by unit from its owner into the basket.
        foreach (var part in pending.Plan.Picks.Where(pick => pick.IsPart))
        {
            // MoveUnits returns how many units arrived; if a part of 5 moves only 3, the part
            // counts as one short and the log says 3 of 5.
            int moved = _game.MoveUnits(part.Item.ItemId, part.Item.OwnerId, pending.BasketId, part.Item.Count);
            if (moved < part.Item.Count)
            {
                shortStacks++;
                _log($"fill: {moved} of {part.Item.Count} of {part.Item.ConfigId} reached the basket");
            }
        }

        string toast = Texts.Outcome(pending.Plan, shortStacks, pending.Names, pending.IsChinese);
        if (shortStacks > 0)
            _log($"fill: {shortStacks} of {pending.Plan.Picks.Count} planned stacks did not reach the basket");
        // Satiety is added only while she is struggling and the basket reports a value; it is
        // floored, so 47.8 reads as 47.
        int? need = StruggleNeed();
        if (need != null && _game.BasketSatiety(pending.BasketId) is { } satiety)
            toast += " " + Texts.BasketSatiety.Say(pending.IsChinese, (int)Math.Floor(satiety), (int)need);
        // Any short stack makes the toast a mistake, even when the rest of the fill landed.
        _toasts.Show(toast, isMistake: shortStacks > 0, pending.IsChinese);
        // Pushed last, so the station refresh sees the parts that were just moved.
        PushStation();
    }

    // A gift is moved out of the bag that holds it into the open basket.
    private void Add(PageCommand.Add add, bool isChinese)
    {
        var screen = _game.OpenBasket();
        // Adding is refused both when no basket is open and when the basket is away.
        if (screen == null || screen.Wish.IsAway)
        {
            _toasts.Show((screen == null ? Texts.NotOpen : Texts.Away).Pick(isChinese),
                isMistake: true, isChinese);
            return;
        }

        var found = _game.Find(add.ItemId);
        // Nothing happens when the item cannot be found or already sits in this basket.
        if (found is not (var bagId, var config, var ownerName) || bagId == screen.BasketId) return;
        // The game's own basket rule is checked before any move, so a forbidden item is never
        // tried.
        if (GameCore.HotUpdate.NeighborRules.IsBasketForbidItem(config))
        {
            _toasts.Show(Texts.CannotTake.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        bool moved = _game.Move(add.ItemId, bagId, screen.BasketId, add.IsWholeStack);
        _log($"add {config} ({(add.IsWholeStack ? "stack" : "one")}) from {bagId}: {(moved ? "moved" : "refused")}");
        // The source bag becomes the item's origin, so taking it back returns it there.
        if (moved) Remember(add.ItemId, config, bagId);
        else _toasts.Show(Texts.AddFailed.Say(isChinese, ownerName), isMistake: true, isChinese);
        PushStation();
    }

    // A stack goes back where it came from, and to the bag when that is unknown or refuses it.
    private void Take(PageCommand.Take take, bool isChinese)
    {
        var screen = _game.OpenBasket();
        // Only an item whose current owner is the open basket can be taken back; anything else is
        // ignored without a toast.
        if (screen == null || _game.Find(take.ItemId) is not (var ownerId, var config, var name) ||
            ownerId != screen.BasketId)
            return;

        long basketId = screen.BasketId;
        long bagId = _game.BagId();
        // Where the stack goes: the owner remembered for this item id, else the last owner
        // remembered for its config, else the bag.
        long back = _originById.TryGetValue(take.ItemId, out var from) || _originByConfig.TryGetValue(config, out from)
            ? from
            : bagId;
        // An origin or bag id of zero is never moved to.
        bool moved = back != 0 && _game.Move(take.ItemId, basketId, back, isWholeStack: true);
        // When the origin refuses the stack, the bag is tried once, but not twice if the bag was
        // already the target.
        if (!moved && bagId != 0 && back != bagId) moved = _game.Move(take.ItemId, basketId, bagId, isWholeStack: true);
        _log($"take {config} back to {back}: {(moved ? "moved" : "refused")}");
        // Only the id entry is dropped; the config entry stays and still guides later takes of the
        // same config.
        if (moved) _originById.Remove(take.ItemId);
        else _toasts.Show(Texts.TakeFailed.Say(isChinese, name), isMistake: true, isChinese);
        PushStation();
    }

    // As much as the bag holds: what does not fit says how much moved.
    private void TakeAll(bool isChinese)
    {
        var screen = _game.OpenBasket();
        if (screen == null)
        {
            _toasts.Show(Texts.NotOpen.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        var station = ReadStock(screen.BasketId)?.Station;
        // With no station, no bag or an empty basket there is nothing to move and nothing is said.
        if (station == null || station.BagId == 0 || station.InBasket.Count == 0) return;
        int stayed = 0;
        // Each stack is moved whole; the ones the bag refuses stay and are counted, so 2 stayed
        // out of 5 gives a toast that says so.
        foreach (var item in station.InBasket)
        {
            if (_game.Move(item.Id, screen.BasketId, station.BagId, isWholeStack: true))
            {
                _originById.Remove(item.Id);
                continue;
            }

            stayed++;
        }

        _log($"to bag: {station.InBasket.Count - stayed} of {station.InBasket.Count} stacks moved");
        if (stayed > 0)
            _toasts.Show(Texts.TakeAllShort.Say(isChinese, stayed, station.InBasket.Count),
                isMistake: true, isChinese);
        PushStation();
    }

    // The basket's gifts that break down go to the bag and are lined up for breakdown, and the line
    // is started.
    private void BreakDown(bool isChinese)
    {
        var screen = _game.OpenBasket();
        if (screen == null)
        {
            _toasts.Show(Texts.NotOpen.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        var station = ReadStock(screen.BasketId)?.Station;
        // Only basket items marked as breaking down are sent; the rest stay in the basket.
        var gifts = station?.InBasket.Where(item => item.Breaks).ToList();
        if (station == null || station.BagId == 0 || gifts == null || gifts.Count == 0) return;
        int lined = 0;
        // The line is cleared first, so it holds only the gifts lined up here.
        _game.ClearLine();
        foreach (var gift in gifts)
            if (_game.Move(gift.Id, screen.BasketId, station.BagId, isWholeStack: true))
            {
                _originById.Remove(gift.Id);
                if (_game.LineUpBreakdown(gift.Id)) lined++;
            }

        // Nothing counts as started unless the game starts the line; with 3 gifts, 2 lined and a
        // started line, one toast says 2 started and another says 1 of 3 fell short.
        int started = lined > 0 && _game.StartLine() ? lined : 0;
        _log($"break down: {started} of {gifts.Count} gift(s) lined up ({string.Join(", ", gifts.Select(gift => gift.Name))})");
        if (started > 0)
            _toasts.Show(Texts.BreakStarted.Say(isChinese, started), isMistake: false, isChinese);
        if (started < gifts.Count)
            _toasts.Show(Texts.BreakShort.Say(isChinese, gifts.Count - started, gifts.Count),
                isMistake: true, isChinese);
        PushStation();
    }

    // The station is sent again in full on a later update.
    private void PushStation()
    {
        // Forgetting the feed makes the next show send the whole body rather than a replay or a
        // skip.
        _isStationWanted = true;
        _feed.Forget();
    }

    // Remembered so the stack can be walked back to where it came from.
    private void Remember(long itemId, int configId, long ownerId)
    {
        // The id map is exact; the config map is overwritten by the latest owner of any stack of
        // that config.
        _originById[itemId] = ownerId;
        _originByConfig[configId] = ownerId;
    }

    // The weight reading failing says the log once: fill ignores weight and the game refuses a
    // stack that does not fit, so the consequence is at hand when this trace is read.
    private BasketStock? ReadStock(long basketId)
    {
        // Every stock read goes through here, so the weight note is logged on the first read that
        // has one and never again in the session.
        var stock = _game.ReadStock(basketId);
        if (stock?.WeightNote != null && !_hasReportedWeight)
        {
            _hasReportedWeight = true;
            _log("reading the basket's weight failed, fill ignores weight and the game refuses what does not fit (reported once): " +
                 stock.WeightNote);
        }

        return stock;
    }

    // The same basket, wish, goal, share and stacking plan the same result, so a plan is cached
    // under a key over all of them.
    private FillResult Plan(BasketScreen screen, BasketStock stock)
    {
        var station = stock.Station;
        bool canSplit = StackingUnits.IsAvailable;
        // The key mixes the stock print, the wish print, the goal, the share and whether stacking
        // units are available; a change in any one of them plans again.
        ulong key = Print.Mix(Print.Mix(Print.Mix(Print.Mix(stock.Print, Print.Wish(screen.Wish)),
                FillGoal), FillShare), canSplit);
        if (key == _planKey && _planCache != null) return _planCache;

        var sources = HomeSources(station);
        // scoreNow is the score of what the basket already holds, passed to Goal as the starting
        // point.
        double scoreNow = FillPlan.Score(station.InBasket.Select(item => item.ToCandidate()), screen.Wish,
            Array.Empty<int>(), Rates.Game);
        // Only home stacks are candidates, and the caps come from Limits over the same home stacks
        // and the basket.
        var result = FillPlan.Goal(screen.Wish, sources.Select(item => item.ToCandidate()).ToList(),
            station.ToBasket(screen.Wish, stock.CategoriesInBasket), Rates.Game, FillGoal, scoreNow, canSplit, Limits(station));
        _planKey = key;
        _planCache = result;
        return result;
    }

    // The planner switched off: everything home that fits, as much as fits, and the game's number
    // says where it stopped.
    private FillResult MaxPlan(BasketScreen screen, BasketStock stock) =>
        FillPlan.Plan(screen.Wish, HomeSources(stock.Station).Select(item => item.ToCandidate()).ToList(),
            stock.Station.ToBasket(screen.Wish, stock.CategoriesInBasket), Rates.Game, Limits(stock.Station));

    // The planner's caps by category, from the stacks at home, the stacks in the basket and the
    // fill share.
    private IReadOnlyDictionary<int, int> Limits(StationData station) =>
        FillPlan.Limits(HomeSources(station).Select(item => item.ToCandidate()),
            station.InBasket.Select(item => item.ToCandidate()), FillShare);

    // Stacks in the bag do not feed a fill: only the stacks at home do.
    private static List<StationItem> HomeSources(StationData station) =>
        station.Sources.Where(item => item.OwnerId != station.BagId).ToList();

    // The game's own names, plus the staple, which the game never names.
    private static Dictionary<int, string> Names(BasketScreen screen, bool isChinese)
    {
        // Copied so adding the staple name never changes the screen's own dictionary.
        var names = new Dictionary<int, string>(screen.Names);
        if (!names.ContainsKey(StapleCategory)) names[StapleCategory] = Texts.Food.Pick(isChinese);
        return names;
    }

    private void ShowStation(bool isFresh, bool isChinese)
    {
        // After a failure the station stays off, and only a fresh request is answered, with false,
        // so the page is not left waiting.
        if (_hasStationFailed)
        {
            if (isFresh) _page.Station("false");
            return;
        }

        try
        {
            var screen = _game.OpenBasket();
            if (screen == null) return;
            var stock = ReadStock(screen.BasketId);
            if (stock == null) return;
            var line = ReadLine();
            ulong print = StationPrint(screen, stock, line, isChinese);
            // An unchanged print sends nothing, unless the feed hands back a replay, such as for a
            // fresh request.
            if (_feed.IsUnchanged(print, isFresh, out string? replay))
            {
                if (replay != null) _page.Station(replay);
                return;
            }

            string json = StationJson(screen, stock, line, isChinese);
            // The feed may decide there is nothing to send and return null.
            string? body = _feed.Next(json, isFresh, print);
            if (body != null) _page.Station(body);
        }
        catch (Exception e)
        {
            _hasStationFailed = true;
            _log("the basket station failed and is off until the next start: " + e);
            // The page is told false at once, so it stops showing a station that will not come.
            _page.Station("false");
        }
    }

    /// <summary>
    /// Mixes everything the station JSON depends on, including the settings and language, so a
    /// change in any of them sends the station again.
    /// </summary>
    private ulong StationPrint(BasketScreen screen, BasketStock stock, LineRead? line, bool isChinese) =>
        Print.Mix(Print.Mix(Print.Mix(Print.Mix(Print.Mix(Print.Mix(Print.Mix(Print.Mix(stock.Print,
            Print.Wish(screen.Wish, screen.Names)),
            Print.Line(line?.Need, line?.Tracker)),
            WarnHours), ShowFill), FillGoal), FillShare), StackingUnits.IsAvailable), isChinese);

    private void SendApp(bool isFresh, bool isChinese)
    {
        // The app is sent when its print has changed, or whenever the page asks for it fresh.
        var line = ReadLine();
        // The print covers the journal version, the need line, the warning hours and the language;
        // the basket is mixed in next.
        ulong print = Print.Mix(Print.Mix(Print.Mix(Print.Mix(AppPrintStart, _journal.Version),
            Print.Line(line?.Need, line?.Tracker)), WarnHours), isChinese);
        print = BasketView.Mix(print, _basket);
        // A fresh request always sends, even when the print has not moved.
        if (!isFresh && print == _lastAppPrint) return;
        _lastAppPrint = print;
        // The app gets no station; it works from the need line, the journal entries and the basket
        // alone.
        _page.App(AppView.Json(line?.Need, line?.Tracker, troubleName: null, WarnHours, _journal.Entries, isChinese, _basket));
    }

    // Her whole basket panel, read and worked out in one go: the plan and the JSON.
    private string StationJson(BasketScreen screen, BasketStock stock, LineRead? line, bool isChinese)
    {
        // The crisis is named only when its category has a name from the game; otherwise null is
        // passed on.
        string? crisisName = null;
        if (screen.Wish.CrisisCategory is { } id && screen.Names.TryGetValue(id, out var named))
            crisisName = named;
        // No plan is worked out when fill is hidden or the basket is away, so the station then
        // shows none.
        var plan = ShowFill && !screen.Wish.IsAway ? Plan(screen, stock) : null;
        return StationView.Json(stock.Station, screen.Wish, line?.Need, line?.Tracker, crisisName, plan, WarnHours,
            isChinese);
    }

    // The satiety she needs, read once a struggle is on; null unless she is struggling now.
    private int? StruggleNeed()
    {
        try
        {
            // Gives the minimum satiety only when the struggle state is 1; any other state, no
            // battle or no need reading gives null.
            return ReadLine()?.Need is { StruggleState: 1, } need ? need.SatietyMin : null;
        }
        catch (Exception e)
        {
            _log("reading the satiety she needs failed: " + e.Message);
            return null;
        }
    }

    // The basket's stock is put away through Storage Hub.
    private void PutAway(bool isChinese)
    {
        if (!StorageHubLink.IsAvailable)
        {
            _toasts.Show(Texts.NoStorageHub.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        if (_game.OpenBasket() == null)
        {
            _toasts.Show(Texts.NotOpen.Pick(isChinese), isMistake: true, isChinese);
            return;
        }

        // A null problem means Storage Hub was not ready and is only logged; a non-empty message
        // is shown as a normal toast, not a mistake.
        string? problem = StorageHubLink.PutAwayBasket();
        _log("put away: " + (problem ?? "Storage Hub is not ready"));
        if (!string.IsNullOrEmpty(problem)) _toasts.Show(problem, isMistake: false, isChinese);
    }

    // The neighbor need state, null outside a battle: there is no neighbor to read a state off of.
    private LineRead? ReadLine() =>
        GameSingleton.Existing<BattleLogicWorld>() == null ? null : NeedReader.Read();

    // The basket, whether it is away and what it holds, every second while a battle is loaded; a
    // failure turns it and the gift log off until the next start.
    private void PollBasket()
    {
        // Once failed, the basket is not read again, and PollGifts stays off with it.
        if (_hasBasketFailed) return;
        try
        {
            // Outside a battle the basket is cleared, which SetBasket turns into an immediate
            // warning check.
            if (GameSingleton.Existing<BattleLogicWorld>() == null) { SetBasket(null); return; }
            long id = _game.HomeBasketId();
            bool away = _game.IsBasketAway();
            _basketContents = id == 0 ? "" : _game.BasketContents(id);
            // No home basket that is also not away means there is no basket to show.
            if (id == 0 && !away) { SetBasket(null); return; }
            var items = id == 0 ? Array.Empty<string>() : _game.BasketItems;
            // Items are compared by reference, so a new array from the game counts as a change
            // even when it holds the same items.
            if (_basket == null || _basket.IsAway != away || !ReferenceEquals(_basket.Items, items))
                SetBasket(new BasketState(away, items));
        }
        catch (Exception e)
        {
            _hasBasketFailed = true;
            _log("reading the basket failed, its status and the gift log are off until the next start: " + e);
            SetBasket(null);
        }
    }

    // Forcing the warning check the second the basket or its state changes, so the HUD's basket
    // section is never a tick late on something the reader just said, a fill above all.
    private void SetBasket(BasketState? basket)
    {
        // Clearing an already empty basket changes nothing and does not hurry the warning check.
        if (basket == null && _basket == null) return;
        _basket = basket;
        _nextWarningCheckAt = 0f;
    }

    // The basket is shown on the HUD only when that is switched on.
    private BasketState? HudBasket => ShowBasketOnHud ? _basket : null;

    // The gift log is shown the basket, its contents, the neighbor's progress and affinity and the
    // game time once a second, while it follows the save.
    private void PollGifts()
    {
        // The gift log needs the basket contents, so a basket failure turns it off as well.
        if (_hasGiftLogFailed || _hasBasketFailed) return;
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var time = world?._GameTimeManager;
            // Nothing is seen without a game clock, or when the journal is not following a save.
            if (time == null || !_journal.FollowSave()) return;
            var line = NeedReader.Read();
            // A missing need reading gives zero progress and affinity, while the day and hour
            // still come from the game clock.
            _journal.See(new BasketLook(_basket?.IsAway == true, _basketContents, line?.Progress ?? 0,
                line?.Affinity ?? 0, time.GetDay(), time.GetHour24()));
        }
        catch (Exception e)
        {
            _hasGiftLogFailed = true;
            _log("the gift log failed and is off until the next start: " + e);
        }
    }

    private void CallBack(bool isChinese)
    {
        // Does nothing unless the call-back setting is on, even when the page sends the command.
        if (!ShowCallBack) return;
        // False means the basket was not away, which is reported as a mistake.
        bool done = _game.CallBack();
        _log(done ? "basket called back" : "call back: the basket is not away");
        _toasts.Show((done ? Texts.CalledBack : Texts.NotAway).Pick(isChinese),
            isMistake: !done, isChinese);
    }

    // Outside a battle there is nothing to read: the warnings shown are forgotten and the HUD is
    // cleared. A failed reading is reported once and its warnings are off until the next start, so
    // the log is not flooded.
    private void CheckWarnings(bool isChinese)
    {
        // Leaving the battle clears the shown warnings, so they can toast again in the next
        // battle, and the HUD is told null.
        if (GameSingleton.Existing<BattleLogicWorld>() == null)
        {
            _shownWarnings.Clear();
            ShowHud("null");
            return;
        }

        // With both warning kinds off, or after a failed reading, the HUD still gets an empty
        // alert list so its basket section keeps updating.
        if (_hasWarningsFailed || !AreWarningsOn && !ShowHudAlert)
        {
            ShowHud(HudView.Json(Array.Empty<Warning>(), isChinese, HudBasket));
            return;
        }

        NeedState? read;
        try
        {
            read = NeedReader.Read()?.Need;
        }
        catch (Exception e)
        {
            _hasWarningsFailed = true;
            _log("reading the neighbor's state failed, warnings are off until the next start: " + e);
            ShowHud(HudView.Json(Array.Empty<Warning>(), isChinese, HudBasket));
            return;
        }

        // No need state gives an empty HUD rather than stale warnings.
        if (read is not { } state) { ShowHud(HudView.Json(Array.Empty<Warning>(), isChinese, HudBasket)); return; }

        // With streak warnings off, the streak days are zeroed on a copy before any check, so they
        // can trigger neither the HUD nor a toast.
        if (!WarnStreak) state = state with { StreakDays = 0 };
        // The HUD alert lists every active warning each check; the toasts below only cover those
        // not shown before.
        var active = ShowHudAlert ? Warnings.Active(state, WarnHours) : Array.Empty<Warning>();
        ShowHud(HudView.Json(active, isChinese, HudBasket));
        if (!AreWarningsOn) return;

        // Check returns only warnings missing from _shownWarnings, so each one toasts once per
        // battle.
        foreach (var warning in Warnings.Check(state, WarnHours, _shownWarnings))
        {
            _log($"warning {warning.Kind}, {warning.HoursLeft} h left ({warning.Key}); " +
                 $"tier {state.Tier}, floor {state.TierFloor}, struggle {state.StruggleState}");
            _toasts.Show(Texts.Warn(warning, isChinese), isMistake: true, isChinese);
        }
    }

    // The page draws the HUD from what it is last told; pushed only when it has changed.
    private void ShowHud(string json)
    {
        // The string itself is compared, so any change in the alerts, basket or language pushes it
        // again.
        if (json == _lastHud) return;
        _lastHud = json;
        _page.Hud(json);
    }

    /// <summary>
    /// Seconds since the clock started, used for every scheduled check and the fill deadline.
    /// </summary>
    private static float Now => (float)Clock.Elapsed.TotalSeconds;

    // A fill whose whole stacks were placed, waiting until they have landed or the deadline has
    // passed before its parts are moved and its toast shown.
    private sealed record PendingFill(long BasketId, FillResult Plan, List<long> Placed,
        Dictionary<int, string> Names, bool IsChinese, float Deadline);
}
