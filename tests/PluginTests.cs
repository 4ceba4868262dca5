using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MoreTaxTokensSimple;
using Xunit;
using static MoreTaxTokensSimple.MoreTaxTokensPlugin;

// The plugin's state is static and its patches stay, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test plays a new run in the start's world, with the plugin loaded once per process as the
/// start loads it. The settings that the plugin bound at load are put back after each test.</summary>
public class PluginTests : IDisposable
{
    private static (object Entry, PropertyInfo Value, object Bound)[] boundSettings;
    private readonly GameHost game;

    public PluginTests()
    {
        GameHost.LoadPlugin();
        boundSettings ??= typeof(MoreTaxTokensPlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType.Name.StartsWith("ConfigEntry"))
            .Select(f => (f.GetValue(null), f.FieldType.GetProperty("Value"), f.FieldType.GetProperty("Value").GetValue(f.GetValue(null))))
            .ToArray();
        game = new GameHost();
    }

    public void Dispose()
    {
        foreach (var setting in boundSettings) setting.Value.SetValue(setting.Entry, setting.Bound);
    }

    private void Play(params string[] events)
    {
        foreach (var e in events) game.Handle(e);
    }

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
        foreach (var method in new[] { "MetaManager:CosmeticTokenAdd", "RunManager:ChangeLevel", "CosmeticShopMachine:InfoTextTriggerLogic",
                     "CosmeticShopMachine:StateIdle", "CosmeticShopMachine:InteractClientRPC", "CosmeticShopMachine:RewardSet" })
            Assert.Contains(PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(method)).Owners);
    }
}
