/*
 * Drives each job of the plug-in end to end on the one loaded plug-in. Each test calls Start for a
 * fresh world under a new save name, then types page messages (lines starting with '|', which Type
 * prefixes) and plain game lines, with a second of frames after each. It then checks item owners,
 * toasts and the page calls sent. Start clears the sent page calls and marks the toast count, so
 * Sent, LastJson and NewToasts see only what came after it.
 */
using System.Text.Json;
using ExiledToolkit;
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;
using NeighborBasket.Run;
using Xunit;

namespace NeighborBasket.Tests;

public sealed class StartJob : JobTest
{
    [Fact]
    public void Load_logs_its_start_and_the_page_gets_its_script_then_its_setup()
    {
        Start();
        var log = File.ReadAllText(Path.Combine(PluginFixture.Root, "neighbor-basket.log"));
        Assert.Contains("===== Neighbor Basket 0.8.1 started", log);
        Assert.Contains("settings: fill True to ", log);

        // The page first reports it lacks the script, then that it is ready; the script and
        // exactly one setup call are expected to follow.
        Type("|noscript", "|ready");

        // The script is picked out as the one sent text with a line break; Single fails if none or
        // several were sent since Start.
        var script = Host.WebView.Sent.Single(sent => sent.Contains('\n'));
        Assert.Contains("__slneighborbasket", script);
        Assert.Contains("\"Basket station\"", Assert.Single(Sent("setup")));
    }
}

public sealed class SettingsJob : JobTest
{
    [Fact]
    public void The_config_file_reaches_the_session_and_a_change_in_game_is_applied_live()
    {
        Start();
        // The fixture wrote only [Basket] and [Interface] with one key each, so the test expects
        // [Warnings], [Phone] and FillShare = 30 to be added when the plug-in loads.
        var cfg = File.ReadAllText(Path.Combine(PluginFixture.Root, "config", "com.dev.survivallog.neighborbasket.cfg"));
        Assert.All(new[] { "[Basket]", "[Warnings]", "[Phone]", "[Interface]", "FillShare = 30" }, part => Assert.Contains(part, cfg));
        Assert.Equal(110, ModUiSize.Of("NeighborBasket"));

        Type("set Basket FillGoal 600", "set Phone App false", "set Interface UiScale 120");

        Assert.Equal(120, ModUiSize.Of("NeighborBasket"));
        Assert.Contains("app:false", Sent("setup").Last());
        Assert.Contains("fill True to 500 ", File.ReadAllText(Path.Combine(PluginFixture.Root, "neighbor-basket.log")));
        // The plug-in and its config file are shared by every test in the collection, so the goal
        // and the phone app are set again to keep later tests from running with these changes.
        Type("set Basket FillGoal 80", "set Phone App true");
    }
}

public sealed class FillJob : JobTest
{
    [Fact]
    public void Fill_puts_in_one_of_each_wanted_kind_from_storage_and_says_how_it_went()
    {
        Start();
        Type("|fill");

        var held = Held(Basket).Select(item => (item.ItemConfigId, item.ItemCount)).Order();
        Assert.Equal([(102, 1), (201, 1), (301, 1)], held);
        // Stack 9 holds config 102, as the add test shows by putting a 102 unit in the basket from
        // it. That test also expects 15 after one unit is taken, so here the fill took one unit.
        Assert.Equal(15, Held(Fridge).Single(item => item.InstanceId == 9).ItemCount);
        Assert.Equal(["Put 3 in the basket, about +51 progress."], NewToasts());
        Assert.Equal(3, LastJson("station").GetProperty("basket").GetArrayLength());
    }

    [Fact]
    public void Shift_click_fill_packs_whole_stacks_within_the_share()
    {
        Start();
        // fillmax parses as Fill(true); the basket ends up holding stacks 1, 3, 5 and 7
        // themselves, by instance id.
        Type("|fillmax");

        Assert.Equal([1L, 3L, 5L, 7L], Held(Basket).Select(item => item.InstanceId).Order());
        Assert.Single(NewToasts());
    }

    [Fact]
    public void Fill_with_the_basket_screen_closed_asks_to_open_it()
    {
        Start(world => world.BasketOpen = false);
        Type("|fill");

        Assert.Empty(Held(Basket));
        Assert.Equal(["Open the basket first."], NewToasts());
    }
}

public sealed class CallBackJob : JobTest
{
    [Fact]
    public void Call_back_brings_an_away_basket_home_and_says_so_when_it_is_home_already()
    {
        var game = Start();
        Type("|callback");
        Assert.Equal(["The basket is already home."], NewToasts());

        // "send" has no leading bar, so it goes to the host unchanged as a game line that sends
        // the basket away before the call back.
        Type("send", "|callback");

        Assert.False(game.IsAway);
        Assert.Equal(["The basket is on its way home."], NewToasts());
        // Config 501 is what the basket holds once brought back; the break-down test finds the
        // same kind after a plain return.
        Assert.Contains(Held(Basket), item => item.ItemConfigId == 501);
    }
}

public sealed class PutAwayJob : JobTest
{
    [Fact]
    public void To_storage_puts_the_basket_goods_into_home_storage_through_storage_hub()
    {
        Start();
        // The default world has Storage Hub, unlike the host program test, so stack 11 goes to the
        // crate.
        Type("|add|11|all", "|putaway");

        Assert.Equal(Crate, OwnerOf(11));
        Assert.Equal(["Put 1 stack(s) from the basket into home storage."], NewToasts());
    }
}

public sealed class AddJob : JobTest
{
    [Fact]
    public void Add_moves_one_unit_or_the_whole_stack_and_refuses_a_forbidden_item()
    {
        Start();
        // Stack 10 is refused, so of the three lines only it toasts, and it stays with the bag.
        Type("|add|9|one", "|add|2|all", "|add|10|all");

        Assert.Equal(15, Held(Fridge).Single(item => item.InstanceId == 9).ItemCount);
        Assert.Contains(Held(Basket), item => item.ItemConfigId == 102 && item.ItemCount == 1);
        Assert.Equal(Basket, OwnerOf(2));
        Assert.Equal(Bag, OwnerOf(10));
        Assert.Equal(["She can't take this."], NewToasts());
    }
}

public sealed class TakeJob : JobTest
{
    [Fact]
    public void Take_sends_a_stack_back_where_it_came_from_else_to_the_bag()
    {
        // A gift of a kind no stack was taken from, so it has no place to go back to.
        Start(world => world.Gifts = [new GameCore.Gift { Config = 902 }]);
        // Stack 2 goes in and straight back, then a send and a return bring the 902 gift into the
        // basket.
        Type("|add|2|all", "|take|2", "send", "return");
        var gift = Held(Basket).Single(item => item.ItemConfigId == 902).InstanceId;

        Type("|take|" + gift);

        Assert.Equal(Crate, OwnerOf(2));
        Assert.Equal(Bag, OwnerOf(gift));
    }
}

public sealed class ToBagJob : JobTest
{
    [Fact]
    public void To_bag_moves_everything_in_the_basket_into_the_bag()
    {
        Start();
        Type("|add|3|all", "|add|5|all", "|takeall");

        Assert.Empty(Held(Basket));
        Assert.Equal((Bag, Bag), (OwnerOf(3), OwnerOf(5)));
    }
}

public sealed class BreakDownJob : JobTest
{
    [Fact]
    public void Break_down_takes_a_gift_to_the_bag_and_uses_it_into_raw_materials()
    {
        Start();
        // The break-down needs returned goods, so the basket goes out and back first; ids above
        // 900 narrow the bag down to the expected outputs.
        Type("send", "return", "|breakdown");

        Assert.DoesNotContain(Held(Basket), item => item.ItemConfigId == 501);
        Assert.DoesNotContain(Held(Bag), item => item.ItemConfigId == 501);
        Assert.Equal([901, 902], Held(Bag).Select(item => item.ItemConfigId).Where(id => id > 900).Order());
        Assert.Equal(["Breaking down 1 by hand."], NewToasts());
    }
}

public sealed class StationJob : JobTest
{
    [Fact]
    public void The_station_shows_the_basket_grid_weight_places_plan_and_items_with_gains()
    {
        Start();
        Type("|station|new");

        var station = LastJson("station");
        // The default world gives a basket grid of five columns by three rows and a maximum of
        // 20.0.
        Assert.Equal((5, 3, 20.0), (station.GetProperty("cols").GetInt32(), station.GetProperty("gridRows").GetInt32(), station.GetProperty("max").GetDouble()));
        Assert.Equal(3, station.GetProperty("picks").GetArrayLength());
        Assert.Equal(["", "Wooden crate", "Fridge"], station.GetProperty("places").EnumerateArray().Select(place => place.GetProperty("name").GetString()));
        var tomato = station.GetProperty("items").EnumerateArray().Single(item => item.GetProperty("id").GetInt64() == 9);
        Assert.True(tomato.GetProperty("wanted").GetBoolean());
        Assert.True(tomato.TryGetProperty("g1", out _));
        // Stack 10, the one the add test refuses, is marked with "no".
        Assert.True(station.GetProperty("items").EnumerateArray().Single(item => item.GetProperty("id").GetInt64() == 10).GetProperty("no").GetBoolean());
    }
}

public sealed class AppJob : JobTest
{
    [Fact]
    public void The_app_shows_her_standing_and_the_gift_log_by_day()
    {
        Start();
        Type("say Thank you for the socks.", "|app|new");

        var app = LastJson("app");
        Assert.Equal("Neighbor", app.GetProperty("title").GetString());
        Assert.Contains(app.GetProperty("rows").EnumerateArray(), row => row.GetProperty("value").GetString() == "30 / 200, affinity 20 (good ending at 50)");
        var day = Assert.Single(app.GetProperty("days").EnumerateArray());
        Assert.Equal("Day 12", day.GetProperty("label").GetString());
        Assert.Equal("Thank you for the socks.", day.GetProperty("entries")[0].GetProperty("text").GetString());
    }
}

public sealed class HudJob : JobTest
{
    [Fact]
    public void The_hud_leads_with_the_most_urgent_warning_and_shows_the_basket_contents()
    {
        Start();
        Type("|add|9|one");

        var hud = LastJson("hud");
        Assert.Equal("Trouble runs out in 4 h", hud.GetProperty("text").GetString());
        // "all" holds every active warning, three here, while "text" leads with the one the test
        // treats as most urgent.
        Assert.Equal(3, hud.GetProperty("all").GetArrayLength());
        Assert.Equal("In the basket: Tomato x1", hud.GetProperty("basket").GetProperty("text").GetString());
    }
}

public sealed class WarningToastJob : JobTest
{
    [Fact]
    public void Each_warning_toasts_once()
    {
        // A day of its own, so no warning of it was shown in another test.
        int before = Toasts.Shown.Count;
        Start(world => (world.Rescue!.TierAnchor, world.Rescue.CrisisDeadlineDay, world.Rescue.LastSendDay, world.Day) = (1058400, 14, 12, 13));
        Assert.Equal(["About 10 h until her condition drops a step. Send the basket to hold it.",
            "About 4 h left to help with her trouble. One item of the asked kind is enough.",
            "Send the basket today to keep the streak (2 of 3 days). About 4 h left today."], Toasts.Shown.Skip(before).Select(toast => toast.Text));
        // The live rescue manager is changed directly between lines to walk her through each
        // state.
        var her = GameCore.HotUpdate.Battle.Logic.BattleLogicWorld.Instance._NeighborRescueManager!;

        (her.Tier, her.TierAnchorSeconds) = (1, her.TierAnchorSeconds + 3600);
        // The set lines alternate 13 and 12, so each is a real change of the setting; the warning
        // for the new state is expected after it.
        Type("set Warnings WarnHours 13");
        (her.StruggleState, her.StruggleDeadlineSeconds) = (1, 1202400);
        Type("set Warnings WarnHours 12");
        her.StruggleState = 2;
        // Two lines in the dying state yield one toast, since each warning toasts once.
        Type("set Warnings WarnHours 13", "set Warnings WarnHours 12");

        Assert.Equal(["About 11 h until she starts to struggle. Send the basket to hold it.",
            "She is struggling. About 2 h left to send her food: at least 10 satiety pulls her through, 100 or more for a better recovery.",
            "She is dying. Send her food now."], NewToasts());
    }
}

public sealed class GiftLogJob : JobTest
{
    [Fact]
    public void Sends_returns_and_her_thoughts_are_kept_per_save_and_read_back()
    {
        string save = "";
        // The save name Start made is kept, so the gift log file can be found and the same save
        // loaded again.
        Start(world => save = world.Save);
        Type("|add|9|one", "send", "wait 1", "return", "wait 1", "say Thank you.");
        var file = Path.Combine(PluginFixture.Root, "config", "com.dev.survivallog.neighborbasket.gifts", save + ".txt");
        var kinds = File.ReadAllLines(file).Select(line => line.Split('\t')[0]);
        Assert.Equal(["Sent", "Returned", "Said"], kinds);

        // Another save is started in between, then the first is loaded again, and the app must
        // show what was written for it.
        Start();
        Start(world => world.Save = save);
        Type("|app|new");

        var entries = LastJson("app").GetProperty("days").EnumerateArray().SelectMany(day => day.GetProperty("entries").EnumerateArray());
        // Entries come newest first: the thought, then the return, then the send.
        Assert.Equal(["Thank you.", "Tomato x2, Old radio x1", "Tomato x1"], entries.Select(entry => entry.GetProperty("text").GetString()));
    }
}

public sealed class LanguageJob : JobTest
{
    [Fact]
    public void The_game_language_switches_every_text_without_a_restart()
    {
        Start();
        // The language switch comes as a game line, and the station and fill after it are expected
        // in Chinese without a restart.
        Type("lang zh", "|station|new", "|fill");

        Assert.Contains("fillLabel:\"装篮\"", Sent("setup").Last());
        Assert.Contains("\"n\":\"番茄\"", Sent("station").First());
        Assert.Equal(["已放入 3 组，约 +51 进度。"], NewToasts());
        Type("lang en", "|station|new");
        Assert.Contains("\"n\":\"Tomato\"", Sent("station").Last());
    }
}

public sealed class KeyboardJob : JobTest
{
    [Fact]
    public void A_focused_field_turns_the_web_ui_keyboard_on_and_blur_puts_it_back()
    {
        Start();
        var layer = ReduxUISystem.Instance.GetWebUILayer();

        // focus|1 and focus|0 parse as Focus(true) and Focus(false); both the web layer's keyboard
        // and ImeGuard must follow.
        Type("|focus|1");
        Assert.True(layer.IsKeyboardEnabled && ImeGuard.IsEnabled);

        Type("|focus|0");
        Assert.False(layer.IsKeyboardEnabled || ImeGuard.IsEnabled);
    }
}
