/*
 * Drives the plugin through scripted game events handled by GameHost and checks token yields,
 * their conversion into run money, the cosmetic shop's currency-pull prompt, charging and unlocks,
 * and how pull requests and prices travel between host and client through the Photon room. Results
 * are read back from static game singletons (the run currency, the item info text, StatsManager's
 * saved dictionaries) and from the host's and client's meta objects. Tests change settings by
 * assigning ConfigEntry values directly. Dispose restores every bound value from the snapshot
 * taken in the first constructor, so a test may change any setting without affecting the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MoreTaxTokensSimple;
using Photon.Pun;
using Photon.Realtime;
using Xunit;
using static MoreTaxTokensSimple.MoreTaxTokensPlugin;

// The plugin's state is static and its patches stay, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test plays a new run in the start's world, entered by a level change, with the plugin loaded
/// once per process as the start loads it. The settings that the plugin bound at load are put back after each
/// test.</summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// Filled only by the first constructor, so it keeps the values bound at load. Each triple is
    /// the entry, its Value property and that value.
    /// </summary>
    private static (object Entry, PropertyInfo Value, object Bound)[] boundSettings;
    private readonly GameHost game;

    public PluginTests()
    {
        GameHost.LoadPlugin();
        // Reflection is needed because each setting is a ConfigEntry with a different type
        // argument, so no single typed list can hold them all.
        boundSettings ??= typeof(MoreTaxTokensPlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType.Name.StartsWith("ConfigEntry"))
            .Select(f => (f.GetValue(null), f.FieldType.GetProperty("Value"), f.FieldType.GetProperty("Value").GetValue(f.GetValue(null))))
            .ToArray();
        game = new GameHost();
        // Every test opens with a level change, so the once-per-level money payout starts fresh.
        game.Handle("level");
    }

    public void Dispose()
    {
        foreach (var setting in boundSettings) setting.Value.SetValue(setting.Entry, setting.Bound);
    }

    private const string PullCountKey = "garlatecMoreTaxTokensCurrencyPullCount";
    /// <summary>
    /// Tests complete this prefix with the price in thousands and the closing bracket; for example,
    /// a cost of 10 ends in "10K）".
    /// </summary>
    private const string PullPrompt = "按 <color=#fff><u><b>[E]</b></u></color> 花费金币抽奖（$";
    private const string StockPrompt = "[E] use a cosmetic token";

    private static int Money => SemiFunc.StatGetRunCurrency();
    private static string Prompt => ItemInfoUI.instance.text;
    private static SortedDictionary<string, Dictionary<string, int>> Save => StatsManager.instance.dictionaryOfDictionaries;
    private static int SavedPulls => Save[PullCountKey]["pullCount"];

    private void Play(params string[] events)
    {
        foreach (var e in events) game.Handle(e);
    }

    /// <summary>A pull request as a client's plugin sends it: the marker rarity, to the master client.</summary>
    private void SendPullRequest() => game.Machine.GetComponent<PhotonView>().RPC("InteractClientRPC", RpcTarget.MasterClient, 1000);

    [Fact]
    public void LoadBindsTheDefaultsAndPatchesTheGame()
    {
        Assert.Equal(10, TokenMultiplier.Value);
        Assert.True(ConvertTokensToCurrency.Value);
        Assert.Equal(50000, MaxCurrencyBonus.Value);
        Assert.False(ConvertEveryBox.Value);
        Assert.False(VerboseLog.Value);
        Assert.True(CurrencyPullEnabled.Value);
        Assert.Equal((10, 1, 20), (CurrencyPullBaseCost.Value, CurrencyPullCostIncrement.Value, CurrencyPullMaxCost.Value));
        Assert.Equal((50, 30, 15, 5), (CurrencyPullCommonWeight.Value, CurrencyPullUncommonWeight.Value, CurrencyPullRareWeight.Value, CurrencyPullUltraRareWeight.Value));
        // Each patched game method must list the plugin's GUID among its Harmony patch owners.
        foreach (var method in new[] { "MetaManager:CosmeticTokenAdd", "RunManager:ChangeLevel", "CosmeticShopMachine:InfoTextTriggerLogic",
                     "CosmeticShopMachine:StateIdle", "CosmeticShopMachine:InteractClientRPC", "CosmeticShopMachine:RewardSet" })
            Assert.Contains(PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(method)).Owners);
    }

    [Fact]
    public void ABoxYieldsTheMultipliedTokensAndSaves()
    {
        Play("box 2");

        // With the default multiplier of 10, one rarity-2 box yields ten tokens and all ten are
        // shown, yet the save happens only once.
        Assert.Equal(Enumerable.Repeat(2, 10), game.HostMeta.CosmeticTokens);
        Assert.Equal(10, CosmeticTokenUI.instance.shown);
        Assert.Equal(1, game.HostMeta.saves);
    }

    [Fact]
    public void TheSurplusTokensTurnIntoMoneyByRarity()
    {
        TokenMultiplier.Value = 3;

        Play("box 3");

        // A multiplier of 3 makes three tokens; the two surplus tokens become money at 15 each for
        // rarity 3, giving 30.
        Assert.Equal(2 * 15, Money);
    }

    [Fact]
    public void MoneyIsCappedAndPaidOncePerLevel()
    {
        Play("box 2", "box 3");
        // The two boxes together would pay more than the cap, so the total stops at 50.
        Assert.Equal(50, Money);

        Play("level", "box 1");
        // After a level change a rarity-1 box pays again: 9 surplus tokens at 4 each, added on top
        // of the earlier 50.
        Assert.Equal(50 + 9 * 4, Money);
    }

    [Fact]
    public void ThePromptOffersAPullToAPlayerWithoutTokens()
    {
        Play("shop");
        // With no money and no token, the prompt names the $10K entry price.
        Assert.Equal("需要 $10K 才能花费金币抽奖，按 <color=#fff><u><b>[E]</b></u></color>", Prompt);

        Play("money 10", "shop");
        Assert.Equal(PullPrompt + "10K）", Prompt);

        Play("box 0", "shop");
        // Once a token is held, the game's own prompt returns.
        Assert.Equal(StockPrompt, Prompt);
    }

    [Fact]
    public void AHostPullChargesCountsAndUnlocksOnce()
    {
        Play("money 50", "shop", "e");

        // The base cost of 10 is taken from 50, and the pull count is saved as 1.
        Assert.Equal(40, Money);
        Assert.Equal(1, SavedPulls);
        Assert.True(StatsManager.instance.saves > 0);
        Assert.Single(game.HostMeta.cosmeticUnlocks);
    }

    [Fact]
    public void AClientPullIsChargedOnTheHostAndUnlocksForTheClient()
    {
        // The host publishes its pull settings to the room on its first shop visit, before the
        // session switches to the client.
        Play("room", "shop", "as client", "money 50", "shop", "e");

        Assert.Equal(40, Money);
        Assert.Equal(1, SavedPulls);
        Assert.Single(game.ClientMeta.cosmeticUnlocks);
        Assert.Empty(game.HostMeta.cosmeticUnlocks);
    }

    [Fact]
    public void AClientPricesItsPullFromTheHostsRoomSettings()
    {
        (CurrencyPullBaseCost.Value, CurrencyPullMaxCost.Value) = (15, 40);
        Save[PullCountKey] = new Dictionary<string, int> { ["pullCount"] = 2 };

        Play("room", "shop");
        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        // Every pull setting and the saved count are published under an mtt_cp_ key.
        Assert.Equal(new object[] { true, 15, 1, 40, 50, 30, 15, 5, 2 },
            new[] { "enabled", "base", "inc", "max", "common", "uncommon", "rare", "ultra", "pullcount" }.Select(k => room["mtt_cp_" + k]));

        (CurrencyPullBaseCost.Value, CurrencyPullMaxCost.Value) = (10, 20);
        Play("as client", "money 100", "shop");
        // The client's price is the host's base 15 plus 2 pulls at 1 each, which gives 17. The
        // local settings, now reset to base 10, would have given 12.
        Assert.Equal(PullPrompt + "17K）", Prompt);
    }

    [Fact]
    public void APluginNamedCurrencyAsTokenTurnsThePullOff()
    {
        Chainloader.PluginInfos["someone.CurrencyAsTokenPlus"] = new PluginInfo { Metadata = new BepInPlugin("someone.CurrencyAsTokenPlus", "Other", "1.0.0") };
        try
        {
            // The patch method runs again so that it notices the other plugin now listed in the
            // loader's table.
            typeof(MoreTaxTokensPlugin).GetMethod("ApplyCurrencyPullPatches", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(GameHost.Plugin, null);

            Play("money 50", "shop");
            Assert.Equal(StockPrompt, Prompt);
            Play("e");
            Assert.Equal(50, Money);
            Assert.Empty(game.HostMeta.cosmeticUnlocks);
        }
        finally
        {
            Chainloader.PluginInfos.Remove("someone.CurrencyAsTokenPlus");
            // The static flag is cleared, or every later test would find the pull turned off.
            typeof(MoreTaxTokensPlugin).GetField("_externalCurrencyAsTokenDetected", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }

    [Fact]
    public void TheGameGivesItsSingleTokenWhereTheMultiplierDoesNotApply()
    {
        TokenMultiplier.Value = 1;
        Play("box 2");
        TokenMultiplier.Value = 10;
        Play("box 7");
        // A multiplier of 1 and a rarity-7 box both leave exactly one token each.
        Assert.Equal(new[] { 2, 7 }, game.HostMeta.CosmeticTokens);

        Play("room", "as client", "box 1");
        Assert.Equal(new[] { 1 }, game.ClientMeta.CosmeticTokens);
        // A client's box gets the single token and pays no money.
        Assert.Equal(0, Money);
    }

    [Fact]
    public void ConvertingEveryBoxSplitsTheCapAndConvertingCanBeTurnedOff()
    {
        (TokenMultiplier.Value, ConvertEveryBox.Value) = (3, true);

        Play("box 3");
        // Converting every box pays 2 × 15 for the first box.
        Assert.Equal(30, Money);
        Play("box 3");
        // The second box adds only 20, because the running total stops at the cap of 50.
        Assert.Equal(50, Money);

        ConvertTokensToCurrency.Value = false;
        Play("level", "box 3");
        Assert.Equal(50, Money);
        // With conversion off, nothing is paid, but all nine tokens from the three boxes are kept.
        Assert.Equal(9, game.HostMeta.CosmeticTokens.Count);
    }

    [Fact]
    public void ThePullCostGrowsWithTheSavedCountUpToTheMax()
    {
        var saved = new Dictionary<string, int> { ["pullCount"] = 3 };
        Save[PullCountKey] = saved;

        Play("money 100", "shop");
        // The cost is the base 10 plus 3 saved pulls at 1 each, which gives 13.
        Assert.Equal(PullPrompt + "13K）", Prompt);

        saved["pullCount"] = 15;
        Play("shop", "e");
        // 10 + 15 = 25 is over the maximum, so 20 is charged. After the pull the count becomes 16,
        // and the next price is still capped at 20.
        Assert.Equal(PullPrompt + "20K）", Prompt);
        Assert.Equal(80, Money);
        Assert.Equal(16, saved["pullCount"]);
    }

    [Fact]
    public void TheWeightsDecideTheRarity()
    {
        (CurrencyPullCommonWeight.Value, CurrencyPullUncommonWeight.Value, CurrencyPullRareWeight.Value, CurrencyPullUltraRareWeight.Value) = (0, 0, 0, 0);
        // With every weight at zero, the pull lands on UltraRare.
        Play("money 100", "shop", "e");
        CurrencyPullUncommonWeight.Value = 7;
        // Uncommon is now the only weight above zero, so the next pull is Uncommon.
        Play("e");

        Assert.Equal(new[] { SemiFunc.Rarity.UltraRare, SemiFunc.Rarity.Uncommon }, game.HostMeta.cosmeticUnlocks.Select(a => a.rarity));
    }

    [Fact]
    public void PullRequestsAreDroppedWithoutFundsFromStrangersAndOffTheMaster()
    {
        Play("room", "as client", "money 5");
        SendPullRequest();
        // A client holding 5 cannot afford the cost of 10, so the request changes nothing.
        Assert.Equal(5, Money);

        // Replacing the local player takes this process off the master-client role, so the next
        // request is dropped despite the funds.
        PhotonNetwork.LocalPlayer = new Player();
        Play("money 50");
        SendPullRequest();
        Assert.Equal(50, Money);

        Play("as client");
        typeof(CosmeticShopMachine).GetMethod("InteractClientRPC", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(game.Machine, new object[] { 1000, new PhotonMessageInfo(game.ClientPlayer) });
        Play("shop");
        Assert.Empty(Save[PullCountKey]);
        Assert.Empty(game.ClientMeta.cosmeticUnlocks);
    }

    [Fact]
    public void ALateRewardGoesToTheGamesOwnRewardOnceTheMarkExpires()
    {
        Play("room", "shop", "as client", "money 50", "shop");
        InputManager.instance.keysDown.Add(InputKey.Interact);
        game.Machine.Update();
        InputManager.instance.keysDown.Clear();
        Play("box 1");

        // The test sleeps for real time, just past the pending pull's mark. The next Update then
        // settles the late reward as the game's own unlock rather than as a token.
        Thread.Sleep(8100);
        game.Machine.Update();

        Assert.Equal(40, Money);
        Assert.Empty(game.ClientMeta.CosmeticTokens);
        Assert.Single(game.ClientMeta.cosmeticUnlocks);
    }
}
