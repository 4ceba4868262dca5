/*
 * Multiplies the cosmetic tokens the host or single player receives for each extracted box, can
 * turn the extra tokens into run currency under a per-level cap, and adds a shop interaction that
 * spends run currency on a cosmetic pull when the player holds no tokens. Awake binds the
 * configuration, patches MetaManager.CosmeticTokenAdd and RunManager.ChangeLevel with Harmony
 * prefixes, then installs the shop patches. Reflection handles to private game members are looked
 * up once, and each use checks them for null and falls back to the game's own behaviour. Static
 * fields hold the per-level conversion totals, a pending-pull marker that expires after eight
 * seconds, and a signature of the last settings sent. In multiplayer the host writes the pull
 * settings and pull count to room custom properties, and clients read them from there.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MoreTaxTokensSimple
{
    /// <summary>
    /// The soft dependency lets the other plugin, when it is installed, load before this one so
    /// that ExternalCurrencyAsTokenLoaded can find it, while this plugin still loads without it.
    /// </summary>
    [BepInPlugin(PluginGuid, "More Tax Tokens Simple", PluginVersion)]
    [BepInProcess("REPO.exe")]
    [BepInDependency("zichen.currencyastoken", BepInDependency.DependencyFlags.SoftDependency)]
    public class MoreTaxTokensPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch installed here shares one owner.
        /// </summary>
        public const string PluginGuid = "talbevo.MoreTaxTokensSimple";
        public const string PluginVersion = "1.8.1";

        /// <summary>
        /// Assigned at the start of Awake; the static patch methods log through it, so they must
        /// not run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        public static ConfigEntry<int> TokenMultiplier;
        public static ConfigEntry<bool> ConvertTokensToCurrency;
        public static ConfigEntry<int> MaxCurrencyBonus;
        public static ConfigEntry<bool> ConvertEveryBox;
        public static ConfigEntry<bool> VerboseLog;

        private readonly Harmony harmony = new Harmony(PluginGuid);
        /// <summary>
        /// Conversion rate in K for each rarity ordinal 0 to 3. Its length also sets the range of
        /// rarities the token prefix accepts.
        /// </summary>
        private static readonly int[] CURRENCY_PER_RARITY_K = { 2, 4, 10, 15 };

        /// <summary>
        /// Reflection handles filled by the static constructor. Each stays null when the member
        /// cannot be found, and every user checks for that.
        /// </summary>
        private static FieldInfo CosmeticTokensField;
        private static Type CosmeticTokenUiType;
        private static FieldInfo CosmeticTokenUiInstanceField;
        private static MethodInfo CosmeticTokenUiSetupMethod;
        private static MethodInfo MetaManagerSaveMethod;

        /// <summary>
        /// Money granted by conversion during the current level, in full units rather than K,
        /// compared against MaxCurrencyBonus. ChangeLevelPrefix resets it to zero.
        /// </summary>
        private static int _currencyGrantedThisLevel = 0;
        /// <summary>
        /// Gate used when ConvertEveryBox is false, so that only the first conversion in a level
        /// pays out.
        /// </summary>
        private static bool _currencyAlreadyAddedThisLevel = false;
        /// <summary>
        /// Warn-once flags, so a failure that repeats on every box logs a single warning per
        /// session.
        /// </summary>
        private static bool _warnedMissingTokenField = false;
        private static bool _warnedBadRarity = false;

        /// <summary>
        /// Each lookup has its own try, so one missing member does not stop the others from
        /// resolving; a failed lookup leaves its handle null.
        /// </summary>
        static MoreTaxTokensPlugin()
        {
            try { CosmeticTokensField = AccessTools.Field(typeof(MetaManager), "cosmeticTokens"); } catch { }
            try
            {
                CosmeticTokenUiType = AccessTools.TypeByName("CosmeticTokenUI");
                if (CosmeticTokenUiType != null)
                {
                    CosmeticTokenUiInstanceField = AccessTools.Field(CosmeticTokenUiType, "instance");
                    CosmeticTokenUiSetupMethod = AccessTools.Method(CosmeticTokenUiType, "Setup");
                }
            }
            catch { }
            try { MetaManagerSaveMethod = AccessTools.Method(typeof(MetaManager), "Save"); } catch { }
        }

        /// <summary>
        /// Log is set first because every later step logs. BindCurrencyPullConfig must run before
        /// ApplyCurrencyPullPatches, which reads CurrencyPullEnabled.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // The range is 1 to 100, and a value of 1 makes CosmeticTokenAddPrefix step aside and
            // let the original method run.
            TokenMultiplier = Config.Bind("General", "TokenMultiplier", 10,
                new ConfigDescription("税款代币获取倍率。每提取一个外观箱子，获得原数量 × 倍率 个代币。",
                    new AcceptableValueRange<int>(1, 100)));
            // Measured in full money units. For example, 50000 here equals 50K added to run
            // currency, which is counted in K.
            MaxCurrencyBonus = Config.Bind("General", "MaxCurrencyBonus", 50000,
                new ConfigDescription("折现总金额上限，单位：实际金额（非 K）。范围 50000-200000。",
                    new AcceptableValueRange<int>(50000, 200000)));
            ConvertTokensToCurrency = Config.Bind("General", "ConvertTokensToCurrency", true,
                "客机无法同步的代币转为团队资金。\n" +
                "true = 代币全拿 + 多出的代币按稀有度汇率折现（封顶见 MaxCurrencyBonus，联机自动同步，推荐搭配 CurrencyAsToken）\n" +
                "false = 仅代币全拿，不发钱（单人/主机独享）");
            ConvertEveryBox = Config.Bind("General", "ConvertEveryBox", false,
                "是否每个外观箱都折现。\n" +
                "false = 每关只折现第一次（1.7.1 起的默认行为，最保守）\n" +
                "true = 每个箱子都按倍率折现，但全关累计不超过 MaxCurrencyBonus（更符合「多出来的代币都变现」的描述）");
            VerboseLog = Config.Bind("General", "VerboseLog", false,
                "详细日志：每次拾取都打印代币与折现明细。关闭时只打印折现和异常。");

            BindCurrencyPullConfig();

            try
            {
                // The method is looked up by name string, so if it is missing the plugin only logs
                // a warning and the game keeps its own token logic.
                var target = AccessTools.Method("MetaManager:CosmeticTokenAdd");
                if (target != null)
                {
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(MoreTaxTokensPlugin), nameof(CosmeticTokenAddPrefix)));
                    Log.LogInfo("Prefix 补丁成功: MetaManager.CosmeticTokenAdd");
                }
                else
                {
                    Log.LogWarning("未能找到 MetaManager.CosmeticTokenAdd 方法");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("补丁失败: " + ex.Message);
            }

            try
            {
                // The prefix resets the per-level conversion counters each time the run changes
                // level.
                var changeLevelMethod = AccessTools.Method(typeof(RunManager), "ChangeLevel");
                if (changeLevelMethod != null)
                {
                    harmony.Patch(changeLevelMethod, prefix: new HarmonyMethod(typeof(MoreTaxTokensPlugin), nameof(ChangeLevelPrefix)));
                    Log.LogInfo("Prefix 补丁成功: RunManager.ChangeLevel");
                }
                else
                {
                    Log.LogWarning("未能找到 RunManager.ChangeLevel 方法");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("ChangeLevel 补丁失败: " + ex.Message);
            }

            // These checks only log; the patches already test each handle and fall back on their
            // own.
            if (CosmeticTokensField == null)
            {
                Log.LogError("未找到 MetaManager.cosmeticTokens 字段，倍率将不生效（会退回原版行为）");
            }
            if (CosmeticTokenUiSetupMethod == null || CosmeticTokenUiInstanceField == null)
            {
                Log.LogWarning("未找到 CosmeticTokenUI.instance/Setup，代币数字可能需要重进商店才会刷新");
            }
            if (MetaManagerSaveMethod == null)
            {
                Log.LogWarning("未找到 MetaManager.Save，代币可能不会立即落盘");
            }

            ApplyCurrencyPullPatches();

            Log.LogInfo($"More Tax Tokens Simple v{PluginVersion} 初始化完成 | 倍率={TokenMultiplier.Value}x | 折现={ConvertTokensToCurrency.Value} | 每箱折现={ConvertEveryBox.Value} | 封顶={MaxCurrencyBonus.Value}");
        }

        /// <summary>
        /// Runs before every level change, so the cap and the once-per-level gate start fresh on
        /// each level.
        /// </summary>
        private static void ChangeLevelPrefix()
        {
            _currencyAlreadyAddedThisLevel = false;
            _currencyGrantedThisLevel = 0;
        }

        /// <summary>
        /// Harmony prefix: returning true runs the original CosmeticTokenAdd and returning false
        /// skips it. _rarity is bound by parameter name as object, so the game's rarity enum does
        /// not have to be referenced. It passes through for multiplier 1, for non-host clients, and
        /// for any unreadable input. Otherwise it adds the tokens itself, may grant currency,
        /// refreshes and saves, and skips the original.
        /// </summary>
        private static bool CosmeticTokenAddPrefix(MetaManager __instance, object _rarity)
        {
            try
            {
                int multiplier = TokenMultiplier == null ? 1 : TokenMultiplier.Value;
                if (multiplier <= 1) return true;
                // Only the master client or a single player applies the multiplier; on other
                // clients the original call runs unchanged.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

                if (_rarity == null)
                {
                    if (!_warnedBadRarity) { _warnedBadRarity = true; Log.LogWarning("CosmeticTokenAdd 的 _rarity 参数绑定为空（游戏可能改了参数名），已退回原版行为"); }
                    return true;
                }

                int rarityInt;
                // Convert.ToInt32 on a boxed enum returns its underlying number, which is used as
                // the index into CURRENCY_PER_RARITY_K.
                try { rarityInt = Convert.ToInt32(_rarity); }
                catch
                {
                    if (!_warnedBadRarity) { _warnedBadRarity = true; Log.LogWarning("无法把 _rarity 转成稀有度序号（" + _rarity.GetType().Name + "），已退回原版行为"); }
                    return true;
                }

                // Rarities outside 0 to 3 have no conversion rate, so the original method handles
                // them.
                if (rarityInt < 0 || rarityInt >= CURRENCY_PER_RARITY_K.Length)
                {
                    if (!_warnedBadRarity) { _warnedBadRarity = true; Log.LogWarning("遇到未知稀有度序号 " + rarityInt + "（已知 0-" + (CURRENCY_PER_RARITY_K.Length - 1) + "），已退回原版行为"); }
                    return true;
                }

                // The token list is read by reflection and must be a List<int>; any other type
                // also falls back to the original method.
                var list = CosmeticTokensField == null ? null : CosmeticTokensField.GetValue(__instance) as List<int>;
                if (list == null)
                {
                    if (!_warnedMissingTokenField) { _warnedMissingTokenField = true; Log.LogWarning("MetaManager.cosmeticTokens 取不到或类型不符，已退回原版行为"); }
                    return true;
                }
                // With multiplier 10 this adds ten entries of the same rarity. The original's own
                // single add is skipped by returning false, so the total is exactly the
                // multiplier.
                for (int i = 0; i < multiplier; i++) list.Add(rarityInt);

                if (ConvertTokensToCurrency != null && ConvertTokensToCurrency.Value)
                    TryGrantCurrency(__instance, rarityInt, multiplier);

                if (VerboseLog != null && VerboseLog.Value)
                    Log.LogInfo($"主机倍率 x{multiplier} | 代币 +{multiplier}（{(SemiFunc.Rarity)rarityInt}）| 本关累计折现 {_currencyGrantedThisLevel}/{(MaxCurrencyBonus == null ? 0 : MaxCurrencyBonus.Value)}");

                // After the direct edit to the list, the token display is set up again and the
                // metadata saved.
                RefreshTokenUiAndSave(__instance);

                // Skips the original so the token is not added a second time.
                return false;
            }
            catch (Exception ex)
            {
                Log.LogError("主机倍率处理失败，已退回原版行为: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Converts multiplier minus one tokens at the rarity's K rate, limited by what remains of
        /// the level cap. Example: multiplier 10, rarity 2 (rate 10), cap 50000, nothing granted
        /// yet. Then extra is 9, needed is 90000, give is 50000, run currency rises by 50, and a
        /// later box in the same level finds no budget left.
        /// </summary>
        private static void TryGrantCurrency(MetaManager meta, int rarityInt, int multiplier)
        {
            int extra = multiplier - 1;
            if (extra <= 0) return;

            int cap = MaxCurrencyBonus == null ? 0 : MaxCurrencyBonus.Value;

            bool everyBox = ConvertEveryBox != null && ConvertEveryBox.Value;
            // When ConvertEveryBox is off, any earlier conversion in this level blocks further
            // ones, whether or not it reached the cap.
            if (!everyBox && _currencyAlreadyAddedThisLevel) return;

            int perBox = CURRENCY_PER_RARITY_K[rarityInt];
            // Computed in long. Because give is the minimum of this and an int budget, the cast
            // back to int cannot overflow.
            long needed = (long)extra * perBox * 1000L;
            int remainingBudget = cap - _currencyGrantedThisLevel;
            if (remainingBudget <= 0)
            {
                if (VerboseLog != null && VerboseLog.Value)
                    Log.LogInfo($"本关折现已达封顶 {cap}，本次不再发钱（代币照常发放）");
                return;
            }
            int give = (int)Math.Min(needed, remainingBudget);
            if (give <= 0) return;

            // The run currency is counted in K, like the pull's costs.
            int oldCurrency = SemiFunc.StatGetRunCurrency();
            // Integer division drops any remainder below 1000, but the full give still counts
            // toward the cap; a give of 50001 adds 50K.
            SemiFunc.StatSetRunCurrency(oldCurrency + give / 1000);
            _currencyGrantedThisLevel += give;
            _currencyAlreadyAddedThisLevel = true;

            Log.LogInfo($"折现 {extra} 个 x {perBox}K = {give} | {oldCurrency}K -> {oldCurrency + give / 1000}K | 本关累计 {_currencyGrantedThisLevel}/{cap}（{(SemiFunc.Rarity)rarityInt}）");
        }

        /// <summary>
        /// The UI refresh and the save have separate try blocks, so a failed refresh does not
        /// prevent the save.
        /// </summary>
        private static void RefreshTokenUiAndSave(MetaManager meta)
        {
            try
            {
                if (CosmeticTokenUiSetupMethod != null && CosmeticTokenUiInstanceField != null)
                {
                    // The instance field is static, so it is read with a null target, and Setup is
                    // called only when an instance exists.
                    var ui = CosmeticTokenUiInstanceField.GetValue(null);
                    if (ui != null) CosmeticTokenUiSetupMethod.Invoke(ui, null);
                }
            }
            catch (Exception ex) { Log.LogWarning("刷新代币 UI 失败: " + ex.Message); }

            try
            {
                if (MetaManagerSaveMethod != null) MetaManagerSaveMethod.Invoke(meta, null);
            }
            catch (Exception ex) { Log.LogWarning("保存元数据失败: " + ex.Message); }
        }

        // =====================================================================
        // 金币抽奖功能（与外观代币模块共用日志与 Harmony 实例）。
        // 未安装 CurrencyAsToken 时启用；检测到其 GUID 会自动停用，避免双重补丁。
        // =====================================================================
        private const int CurrencyPullRarityMarker = 1000;
        /// <summary>
        /// Name of the table this plugin adds to StatsManager's dictionary of dictionaries to hold
        /// the pull count.
        /// </summary>
        private const string PullCountDictKey = "garlatecMoreTaxTokensCurrencyPullCount";
        /// <summary>
        /// Room custom property keys. The master client writes them in SyncHostRoomSettingsIfNeeded
        /// and clients read them through TryGetRoomBool and TryGetRoomInt.
        /// </summary>
        private const string RoomKeyEnabled = "mtt_cp_enabled";
        private const string RoomKeyBase = "mtt_cp_base";
        private const string RoomKeyInc = "mtt_cp_inc";
        private const string RoomKeyMax = "mtt_cp_max";
        private const string RoomKeyCommon = "mtt_cp_common";
        private const string RoomKeyUncommon = "mtt_cp_uncommon";
        private const string RoomKeyRare = "mtt_cp_rare";
        private const string RoomKeyUltra = "mtt_cp_ultra";
        private const string RoomKeyPullCount = "mtt_cp_pullcount";

        public static ConfigEntry<bool> CurrencyPullEnabled;
        public static ConfigEntry<int> CurrencyPullBaseCost;
        public static ConfigEntry<int> CurrencyPullCostIncrement;
        public static ConfigEntry<int> CurrencyPullMaxCost;
        public static ConfigEntry<int> CurrencyPullCommonWeight;
        public static ConfigEntry<int> CurrencyPullUncommonWeight;
        public static ConfigEntry<int> CurrencyPullRareWeight;
        public static ConfigEntry<int> CurrencyPullUltraRareWeight;

        /// <summary>
        /// Numeric values of the shop machine's State enum, filled by ResolveShopStateValues with
        /// defaults of 0, 5 and 8.
        /// </summary>
        private static int _shopStateIdle;
        private static int _shopStateRewardCurrencyIntro;
        private static int _shopStateRewardCosmeticIntro;
        private static FieldInfo _shopStateField;
        private static FieldInfo _shopInteractingPlayerField;
        private static FieldInfo _shopInteractingCosmeticAssetField;
        private static FieldInfo _infoTextTriggerActiveField;
        private static FieldInfo _statsDodField;
        private static MethodInfo _shopInteractSetMethod;
        private static MethodInfo _statsSaveFileMethod;
        /// <summary>
        /// View ID of the local player whose pull is pending, or -1 for none. It is valid only
        /// until the matching expiry time, in unscaled seconds.
        /// </summary>
        private static int _currencyPullPlayerViewId = -1;
        private static float _currencyPullPlayerExpireTime;
        /// <summary>
        /// Signature of the last values written to the room, so unchanged settings are not sent
        /// again.
        /// </summary>
        private static string _lastSyncedSettings = string.Empty;
        /// <summary>
        /// Starts as a standalone dictionary and is replaced by the table registered in
        /// StatsManager once that manager exists.
        /// </summary>
        private static Dictionary<string, int> _pullCountDict = new Dictionary<string, int>();
        /// <summary>
        /// Set once at startup. When true, IsCurrencyPullEffective keeps every shop patch inert.
        /// </summary>
        private static bool _externalCurrencyAsTokenDetected;

        /// <summary>
        /// Binds the pull settings in their own config section. The host's values become room
        /// properties that clients use in place of their own.
        /// </summary>
        private void BindCurrencyPullConfig()
        {
            CurrencyPullEnabled = Config.Bind(
                "金币代币 / CurrencyPull",
                "启用金币抽奖",
                true,
                new ConfigDescription("商店里没有外观代币时，按 E 花费团队资金抽一次（主机权威）。\n若同时装了外部 CurrencyAsToken，本功能会自动停用以免双重补丁。"));

            CurrencyPullBaseCost = Config.Bind(
                "金币代币 / CurrencyPull",
                "基础花费K",
                10,
                new ConfigDescription("首次金币抽奖花费，单位 K。", new AcceptableValueRange<int>(1, 100)));

            CurrencyPullCostIncrement = Config.Bind(
                "金币代币 / CurrencyPull",
                "每次递增K",
                1,
                new ConfigDescription("每抽一次后追加的花费，单位 K。", new AcceptableValueRange<int>(0, 10)));

            CurrencyPullMaxCost = Config.Bind(
                "金币代币 / CurrencyPull",
                "最大花费K",
                20,
                new ConfigDescription("单次金币抽奖花费上限，单位 K。", new AcceptableValueRange<int>(10, 200)));

            // The four weights are relative. When all of them are zero, GetRandomRarity still
            // returns the top rarity.
            CurrencyPullCommonWeight = Config.Bind(
                "金币代币 / CurrencyPull",
                "普通权重",
                50,
                new ConfigDescription("普通奖励权重（相对值，四项合计不用等于 100）。", new AcceptableValueRange<int>(0, 100)));

            CurrencyPullUncommonWeight = Config.Bind(
                "金币代币 / CurrencyPull",
                "稀有权重",
                30,
                new ConfigDescription("稀有奖励权重。", new AcceptableValueRange<int>(0, 100)));

            CurrencyPullRareWeight = Config.Bind(
                "金币代币 / CurrencyPull",
                "珍贵权重",
                15,
                new ConfigDescription("珍贵奖励权重。", new AcceptableValueRange<int>(0, 100)));

            CurrencyPullUltraRareWeight = Config.Bind(
                "金币代币 / CurrencyPull",
                "超稀有权重",
                5,
                new ConfigDescription("超稀有奖励权重。", new AcceptableValueRange<int>(0, 100)));
        }

        /// <summary>
        /// If the feature is off or the other plugin is detected, nothing is patched, and changing
        /// the setting later does not install the patches. Otherwise it resolves the private shop
        /// members, then patches three methods with prefixes and StateIdle with a postfix.
        /// </summary>
        private void ApplyCurrencyPullPatches()
        {
            if (CurrencyPullEnabled == null || !CurrencyPullEnabled.Value)
            {
                Log.LogInfo("金币抽奖：配置为关闭，未打补丁。");
                return;
            }
            if (ExternalCurrencyAsTokenLoaded())
            {
                _externalCurrencyAsTokenDetected = true;
                Log.LogWarning("检测到外部 CurrencyAsToken 已安装，本模组的金币抽奖自动停用（避免双重补丁）。");
                return;
            }
            try
            {
                _shopStateField = AccessTools.Field(typeof(CosmeticShopMachine), "stateCurrent");
                _shopInteractingPlayerField = AccessTools.Field(typeof(CosmeticShopMachine), "interactingPlayer");
                _shopInteractingCosmeticAssetField = AccessTools.Field(typeof(CosmeticShopMachine), "interactingCosmeticAsset");
                _infoTextTriggerActiveField = AccessTools.Field(typeof(InfoTextTrigger), "active");
                _statsDodField = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
                _shopInteractSetMethod = AccessTools.Method(typeof(CosmeticShopMachine), "InteractSet");
                _statsSaveFileMethod = AccessTools.Method(typeof(StatsManager), "SaveFileSave");
                ResolveShopStateValues();

                bool ok = true;
                // ok only decides whether the success line is logged; patches that did install
                // remain in place even if another failed.
                ok &= PatchShop("InfoTextTriggerLogic", true);
                ok &= PatchShop("RewardSet", true);
                ok &= PatchShop("InteractClientRPC", true);
                ok &= PatchShop("StateIdle", false);

                if (ok) Log.LogInfo($"金币抽奖已启用：基础 {CurrencyPullBaseCost.Value}K / 递增 {CurrencyPullCostIncrement.Value}K / 封顶 {CurrencyPullMaxCost.Value}K / 权重 {CurrencyPullCommonWeight.Value}-{CurrencyPullUncommonWeight.Value}-{CurrencyPullRareWeight.Value}-{CurrencyPullUltraRareWeight.Value}");
            }
            catch (Exception ex)
            {
                Log.LogError("金币抽奖补丁安装失败: " + ex);
            }
        }

        /// <summary>
        /// Finds the patch method by naming convention, the target name plus "Prefix" or "Postfix",
        /// so each shop patch method must keep that exact name.
        /// </summary>
        private bool PatchShop(string method, bool asPrefix)
        {
            try
            {
                var target = AccessTools.Method(typeof(CosmeticShopMachine), method);
                if (target == null) { Log.LogWarning($"金币抽奖：找不到 CosmeticShopMachine.{method}，跳过"); return false; }
                var patch = AccessTools.Method(typeof(MoreTaxTokensPlugin), asPrefix ? method + "Prefix" : method + "Postfix");
                if (patch == null) { Log.LogWarning($"金币抽奖：找不到补丁方法 {method}{(asPrefix ? "Prefix" : "Postfix")}"); return false; }
                harmony.Patch(target,
                    prefix: asPrefix ? new HarmonyMethod(patch) : null,
                    postfix: asPrefix ? null : new HarmonyMethod(patch));
                return true;
            }
            catch (Exception ex) { Log.LogError($"金币抽奖补丁失败 {method}: " + ex.Message); return false; }
        }

        /// <summary>
        /// Defaults are set first, so if the enum cannot be found or read, the fixed values are
        /// used.
        /// </summary>
        private void ResolveShopStateValues()
        {
            _shopStateIdle = 0;
            _shopStateRewardCurrencyIntro = 5;
            _shopStateRewardCosmeticIntro = 8;
            try
            {
                Type stateType = null;
                // Searches for a type named State nested in CosmeticShopMachine, which the state
                // field's value is expected to be.
                foreach (var t in typeof(CosmeticShopMachine).Assembly.GetTypes())
                {
                    if (t.Name == "State" && t.DeclaringType == typeof(CosmeticShopMachine)) { stateType = t; break; }
                }
                if (stateType == null) return;
                // Enum.Parse throws when a name is missing. Values parsed before the failure are
                // kept, and the rest keep their defaults.
                _shopStateIdle = Convert.ToInt32(Enum.Parse(stateType, "Idle"));
                _shopStateRewardCurrencyIntro = Convert.ToInt32(Enum.Parse(stateType, "RewardCurrencyIntro"));
                _shopStateRewardCosmeticIntro = Convert.ToInt32(Enum.Parse(stateType, "RewardCosmeticIntro"));
            }
            catch (Exception ex)
            {
                Log.LogWarning("金币抽奖：状态枚举解析失败，使用默认值(0/5/8): " + ex.Message);
            }
        }

        /// <summary>
        /// Matches any loaded plugin whose GUID contains the substring, ignoring case. This
        /// plugin's own GUID does not contain it, so it never matches itself. A failure while
        /// reading the plugin list counts as not found.
        /// </summary>
        private static bool ExternalCurrencyAsTokenLoaded()
        {
            try
            {
                foreach (var kv in global::BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    var pi = kv.Value;
                    if (pi == null || pi.Metadata == null) continue;
                    var guid = pi.Metadata.GUID;
                    if (string.IsNullOrEmpty(guid)) continue;
                    if (guid.IndexOf("currencyastoken", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replaces the shop's prompt only when the machine is idle, the player has no tokens, the
        /// run is in the shop and the local player is within three units. Returning false then
        /// suppresses the original prompt logic. ___infoTextTrigger is Harmony's injection of the
        /// private field with that name.
        /// </summary>
        private static bool InfoTextTriggerLogicPrefix(CosmeticShopMachine __instance, InfoTextTrigger ___infoTextTrigger)
        {
            try
            {
                if (!IsCurrencyPullEffective()) return true;
                if (ReadShopState(__instance) != _shopStateIdle) return true;
                if (MetaManager.instance == null) return true;
                if (GetCosmeticTokenCount() > 0) return true;
                if (!SemiFunc.RunIsShop() || !IsLocalPlayerNearMachine(__instance)) return true;

                if (___infoTextTrigger != null) ___infoTextTrigger.Disable(0.2f);
                int cost = GetCostForNextPull();
                int currency = SemiFunc.StatGetRunCurrency();
                string costStr = "$" + SemiFunc.DollarGetString(cost) + "K";
                // The wording changes when run currency is below the cost, but E is offered either
                // way; StateIdlePostfix does nothing when the player cannot pay.
                string text = currency >= cost
                    ? "按 <color=#fff><u><b>[E]</b></u></color> 花费金币抽奖（" + costStr + "）"
                    : "需要 " + costStr + " 才能花费金币抽奖，按 <color=#fff><u><b>[E]</b></u></color>";
                if (ItemInfoUI.instance != null) ItemInfoUI.instance.ItemInfoText((ItemAttributes)null, text, false);
                return false;
            }
            catch (Exception ex)
            {
                Log.LogWarning("金币抽奖提示失败: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Postfix that handles the E press for a pull. The master client or a single player pays
        /// and pulls at once. A client marks itself as the pending puller and sends the interaction
        /// RPC with the marker value, and the host then decides.
        /// </summary>
        private static void StateIdlePostfix(CosmeticShopMachine __instance)
        {
            try
            {
                if (!IsCurrencyPullEffective()) return;
                if (!SemiFunc.RunIsShop()) return;
                // Runs before the token and state checks, so the host keeps its room properties
                // current even while it holds tokens.
                SyncHostRoomSettingsIfNeeded();
                if (GetCosmeticTokenCount() > 0) return;
                if (ReadShopState(__instance) != _shopStateIdle) return;
                if (ReadInteractingPlayer(__instance) != null) return;
                // Either an active info trigger or being within three units is enough to take the
                // key press.
                if (!IsInfoTextTriggerActive(__instance) && !IsLocalPlayerNearMachine(__instance)) return;
                if (InputManager.instance == null) return;
                if (!SemiFunc.InputDown(InputKey.Interact)) return;

                int cost = GetCostForNextPull();
                // This check uses the cost as seen locally. For a client request,
                // InteractClientRPCPrefix checks again against the host's own currency.
                if (SemiFunc.StatGetRunCurrency() < cost) return;
                var player = SemiFunc.PlayerGetLocal();
                if (player == null) return;

                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    HostDoCurrencyPull(__instance, player, cost);
                }
                else
                {
                    // Marked before sending, so RewardSetPrefix on this client can treat the
                    // reward that follows as its own pull within eight seconds.
                    MarkCurrencyPullPlayer(player);
                    var pv = __instance.GetComponent<PhotonView>();
                    // CurrencyPullRarityMarker is far above the rarity ordinals 0 to 3, so
                    // InteractClientRPCPrefix can tell a pull request from a normal token
                    // interaction.
                    if (pv != null) pv.RPC("InteractClientRPC", RpcTarget.MasterClient, CurrencyPullRarityMarker);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("金币抽奖交互失败（已忽略）: " + ex.Message);
            }
        }

        /// <summary>
        /// The count is incremented before the sync, so the pull count sent to the room already
        /// includes this pull and clients compute the next cost from it.
        /// </summary>
        private static void HostDoCurrencyPull(CosmeticShopMachine shop, PlayerAvatar player, int cost)
        {
            int rarityInt = GetRandomRarity();
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - cost);
            IncrementPullCount();
            if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            MarkCurrencyPullPlayer(player);
            if (_shopInteractSetMethod != null) _shopInteractSetMethod.Invoke(shop, new object[] { player, rarityInt });
            SaveProgressIfPossible();
            SyncHostRoomSettingsIfNeeded();
            Log.LogInfo($"金币抽奖（主机）：花费 {cost}K，稀有度 {(SemiFunc.Rarity)rarityInt}，剩余资金 {SemiFunc.StatGetRunCurrency()}");
        }

        /// <summary>
        /// Values below the marker are normal interactions and pass through unchanged. For a marker
        /// request the host finds the sender's avatar, charges it and rolls a rarity, then rewrites
        /// _rarity by ref and returns true, so the original RPC handler runs with a real rarity.
        /// Every rejected request returns false and is dropped.
        /// </summary>
        private static bool InteractClientRPCPrefix(CosmeticShopMachine __instance, ref int _rarity, PhotonMessageInfo _info)
        {
            try
            {
                if (_rarity < CurrencyPullRarityMarker) return true;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
                if (CurrencyPullEnabled == null || !CurrencyPullEnabled.Value) return false;

                PlayerAvatar player = null;
                var list = SemiFunc.PlayerGetList();
                if (list != null)
                {
                    foreach (var p in list)
                    {
                        // The sender is matched by comparing its Photon player with each avatar's
                        // view owner; an unknown sender ends the request.
                        if (p != null && p.photonView != null && _info.Sender == p.photonView.Owner) { player = p; break; }
                    }
                }
                if (player == null) return false;

                int cost = GetCostForNextPull();
                int currentCurrency = SemiFunc.StatGetRunCurrency();
                // The host checks the team's currency itself and silently drops the request if it
                // is short.
                if (currentCurrency < cost) return false;

                int rarityInt = GetRandomRarity();
                SemiFunc.StatSetRunCurrency(currentCurrency - cost);
                IncrementPullCount();
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
                SaveProgressIfPossible();
                _rarity = rarityInt;
                SyncHostRoomSettingsIfNeeded();
                Log.LogInfo($"金币抽奖（客机请求）：花费 {cost}K，稀有度 {(SemiFunc.Rarity)rarityInt}，剩余资金 {SemiFunc.StatGetRunCurrency()}");
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("金币抽奖 RPC 处理失败（已忽略）: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Acts only when this client has a pending, unexpired pull whose view ID matches both the
        /// local and the interacting avatar, and clears that marker the first time it acts. A
        /// currency reward runs normally. A cosmetic reward is unlocked here directly and the
        /// original is skipped. Any other state runs the original.
        /// </summary>
        private static bool RewardSetPrefix(CosmeticShopMachine __instance)
        {
            try
            {
                if (CurrencyPullEnabled == null || !CurrencyPullEnabled.Value) return true;
                var interacting = ReadInteractingPlayer(__instance);
                if (!IsCurrentLocalCurrencyPull(interacting)) return true;

                ClearCurrencyPullPlayer();
                var local = SemiFunc.PlayerGetLocal();
                if (interacting != local) return false;

                int state = ReadShopState(__instance);
                if (state == _shopStateRewardCurrencyIntro) return true;
                if (state == _shopStateRewardCosmeticIntro)
                {
                    var asset = _shopInteractingCosmeticAssetField == null ? null : _shopInteractingCosmeticAssetField.GetValue(__instance) as CosmeticAsset;
                    if (asset != null && MetaManager.instance != null) MetaManager.instance.CosmeticUnlock(asset);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("金币抽奖发奖失败（已忽略）: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns -1 when the state cannot be read, so the state comparisons made by callers fail.
        /// </summary>
        private static int ReadShopState(CosmeticShopMachine shop)
        {
            if (_shopStateField == null || shop == null) return -1;
            try { return Convert.ToInt32(_shopStateField.GetValue(shop)); } catch { return -1; }
        }

        private static PlayerAvatar ReadInteractingPlayer(CosmeticShopMachine shop)
        {
            if (_shopInteractingPlayerField == null || shop == null) return null;
            return _shopInteractingPlayerField.GetValue(shop) as PlayerAvatar;
        }

        /// <summary>
        /// Returns zero when the list cannot be read, which the shop patches treat as having no
        /// tokens.
        /// </summary>
        private static int GetCosmeticTokenCount()
        {
            if (MetaManager.instance == null || CosmeticTokensField == null) return 0;
            var list = CosmeticTokensField.GetValue(MetaManager.instance) as List<int>;
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// Looks the private trigger field up again on every call and returns false on any failure
        /// or missing value.
        /// </summary>
        private static bool IsInfoTextTriggerActive(CosmeticShopMachine shop)
        {
            try
            {
                var f = AccessTools.Field(typeof(CosmeticShopMachine), "infoTextTrigger");
                object trigger = f == null ? null : f.GetValue(shop);
                if (trigger == null || _infoTextTriggerActiveField == null) return false;
                return (bool)(_infoTextTriggerActiveField.GetValue(trigger) ?? false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Straight-line distance of three world units between the local player and the machine.
        /// </summary>
        private static bool IsLocalPlayerNearMachine(CosmeticShopMachine shop)
        {
            var p = SemiFunc.PlayerGetLocal();
            if (p == null || shop == null) return false;
            return Vector3.Distance(p.transform.position, shop.transform.position) <= 3f;
        }

        private static void MarkCurrencyPullPlayer(PlayerAvatar player)
        {
            _currencyPullPlayerViewId = player != null && player.photonView != null ? player.photonView.ViewID : -1;
            // Unscaled time, so the eight-second window does not depend on the game's time scale.
            _currencyPullPlayerExpireTime = Time.unscaledTime + 8f;
        }

        private static void ClearCurrencyPullPlayer()
        {
            _currencyPullPlayerViewId = -1;
            _currencyPullPlayerExpireTime = 0f;
        }

        /// <summary>
        /// An expired marker is cleared here, so a late reward is handled by the game as usual.
        /// </summary>
        private static bool IsCurrentLocalCurrencyPull(PlayerAvatar interacting)
        {
            if (_currencyPullPlayerViewId < 0) return false;
            if (Time.unscaledTime > _currencyPullPlayerExpireTime) { ClearCurrencyPullPlayer(); return false; }
            var local = SemiFunc.PlayerGetLocal();
            if (local == null || interacting == null || local.photonView == null || interacting.photonView == null) return false;
            if (local.photonView.ViewID != _currencyPullPlayerViewId) return false;
            return interacting.photonView.ViewID == _currencyPullPlayerViewId;
        }

        /// <summary>
        /// Always on in single player once enabled. In multiplayer it needs a room; the master
        /// client uses its own config, and clients follow the host's published flag, which counts
        /// as off until it has been written.
        /// </summary>
        private static bool IsCurrencyPullEffective()
        {
            if (_externalCurrencyAsTokenDetected) return false;
            if (CurrencyPullEnabled == null || !CurrencyPullEnabled.Value) return false;
            if (!SemiFunc.IsMultiplayer()) return true;
            if (!PhotonNetwork.InRoom) return false;
            if (PhotonNetwork.IsMasterClient) return true;
            return TryGetRoomBool(RoomKeyEnabled, false);
        }

        /// <summary>
        /// True for the host as well as clients whenever a networked room exists. So the Get*
        /// helpers below read room values on the host too, falling back to local config until the
        /// first sync.
        /// </summary>
        private static bool IsHostAuthority()
        {
            return SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
        }

        /// <summary>
        /// A missing key or a value of another type returns the fallback, as does any exception.
        /// </summary>
        private static bool TryGetRoomBool(string key, bool fallback)
        {
            try
            {
                if (!IsHostAuthority() || PhotonNetwork.CurrentRoom == null) return fallback;
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props != null && props.ContainsKey(key) && props[key] is bool) return (bool)props[key];
            }
            catch { }
            return fallback;
        }

        private static int TryGetRoomInt(string key, int fallback)
        {
            try
            {
                if (!IsHostAuthority() || PhotonNetwork.CurrentRoom == null) return fallback;
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props != null && props.ContainsKey(key) && props[key] is int) return (int)props[key];
            }
            catch { }
            return fallback;
        }

        private static int GetEffectiveBaseCost()
        {
            if (!IsHostAuthority()) return CurrencyPullBaseCost.Value;
            return TryGetRoomInt(RoomKeyBase, CurrencyPullBaseCost.Value);
        }

        private static int GetEffectiveCostIncrement()
        {
            if (!IsHostAuthority()) return CurrencyPullCostIncrement.Value;
            return TryGetRoomInt(RoomKeyInc, CurrencyPullCostIncrement.Value);
        }

        private static int GetEffectiveMaxCost()
        {
            if (!IsHostAuthority()) return CurrencyPullMaxCost.Value;
            return TryGetRoomInt(RoomKeyMax, CurrencyPullMaxCost.Value);
        }

        /// <summary>
        /// rarityIndex must be 0 to 3; it selects the matching room key, and any other index
        /// throws.
        /// </summary>
        private static int GetEffectiveWeight(int rarityIndex, ConfigEntry<int> cfg)
        {
            string[] keys = { RoomKeyCommon, RoomKeyUncommon, RoomKeyRare, RoomKeyUltra };
            string key = keys[rarityIndex];
            if (!IsHostAuthority()) return cfg.Value;
            return TryGetRoomInt(key, cfg.Value);
        }

        /// <summary>
        /// Example: base 10, increment 1 and 5 earlier pulls give 15K. With max 20, the 12th
        /// earlier pull would give 22 and is capped at 20K.
        /// </summary>
        private static int GetCostForNextPull()
        {
            return Mathf.Min(GetEffectiveBaseCost() + GetEffectiveCostIncrement() * GetPullCount(), GetEffectiveMaxCost());
        }

        /// <summary>
        /// Weighted roll over the four weights. With 50/30/15/5 the total is 100 and r is in 0 to
        /// 99: below 50 is common, below 80 uncommon, below 95 rare, otherwise ultra rare. With all
        /// weights zero the total becomes 1, r is 0, each cumulative bound is 0, and the roll
        /// returns 3.
        /// </summary>
        private static int GetRandomRarity()
        {
            int wCommon = GetEffectiveWeight(0, CurrencyPullCommonWeight);
            int wUncommon = GetEffectiveWeight(1, CurrencyPullUncommonWeight);
            int wRare = GetEffectiveWeight(2, CurrencyPullRareWeight);
            int wUltra = GetEffectiveWeight(3, CurrencyPullUltraRareWeight);
            int total = wCommon + wUncommon + wRare + wUltra;
            if (total <= 0) total = 1;
            int r = UnityEngine.Random.Range(0, total);
            int acc = wCommon;
            if (r < acc) return 0;
            acc += wUncommon;
            if (r < acc) return 1;
            acc += wRare;
            if (r < acc) return 2;
            return 3;
        }

        /// <summary>
        /// Keeps the pull count inside StatsManager's table of tables. An existing entry is reused,
        /// so its count carries on; otherwise a new table is added.
        /// </summary>
        private static void EnsurePullCountDictRegistered()
        {
            if (StatsManager.instance == null || _statsDodField == null) return;
            try
            {
                var dod = _statsDodField.GetValue(StatsManager.instance) as SortedDictionary<string, Dictionary<string, int>>;
                if (dod == null) return;
                if (dod.ContainsKey(PullCountDictKey)) { _pullCountDict = dod[PullCountDictKey]; return; }
                _pullCountDict = new Dictionary<string, int>();
                dod.Add(PullCountDictKey, _pullCountDict);
            }
            catch (Exception ex) { Log.LogWarning("金币抽奖：抽奖次数表注册失败: " + ex.Message); }
        }

        /// <summary>
        /// Clients take the count the host published, clamped at zero. The host and a single player
        /// read their own table, where a missing entry means zero pulls.
        /// </summary>
        private static int GetPullCount()
        {
            if (IsHostAuthority() && !PhotonNetwork.IsMasterClient) return Mathf.Max(0, TryGetRoomInt(RoomKeyPullCount, 0));
            EnsurePullCountDictRegistered();
            int count;
            if (!_pullCountDict.TryGetValue("pullCount", out count)) return 0;
            return count;
        }

        private static void IncrementPullCount()
        {
            EnsurePullCountDictRegistered();
            int cur;
            // A missing entry counts as 0, so the first pull stores 1.
            _pullCountDict["pullCount"] = (_pullCountDict.TryGetValue("pullCount", out cur) ? cur : 0) + 1;
        }

        /// <summary>
        /// Only the master client or a single player writes the save file.
        /// </summary>
        private static void SaveProgressIfPossible()
        {
            try
            {
                if (StatsManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() && _statsSaveFileMethod != null)
                    _statsSaveFileMethod.Invoke(StatsManager.instance, null);
            }
            catch (Exception ex) { Log.LogWarning("金币抽奖：保存进度失败: " + ex.Message); }
        }

        /// <summary>
        /// Only the master client in a room writes properties. The signature includes the pull
        /// count, so each pull causes a new write even when the config is unchanged.
        /// </summary>
        private static void SyncHostRoomSettingsIfNeeded()
        {
            try
            {
                if (!SemiFunc.IsMultiplayer()) return;
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                if (PhotonNetwork.CurrentRoom == null) return;

                string signature = string.Join("|", new object[] {
                    CurrencyPullEnabled.Value, CurrencyPullBaseCost.Value, CurrencyPullCostIncrement.Value,
                    CurrencyPullMaxCost.Value, CurrencyPullCommonWeight.Value, CurrencyPullUncommonWeight.Value,
                    CurrencyPullRareWeight.Value, CurrencyPullUltraRareWeight.Value, GetPullCount()
                });
                if (signature == _lastSyncedSettings) return;

                // Hashtable here is Photon's type from ExitGames.Client.Photon, which
                // SetCustomProperties takes.
                var props = new Hashtable()
                {
                    { RoomKeyEnabled, CurrencyPullEnabled.Value },
                    { RoomKeyBase, CurrencyPullBaseCost.Value },
                    { RoomKeyInc, CurrencyPullCostIncrement.Value },
                    { RoomKeyMax, CurrencyPullMaxCost.Value },
                    { RoomKeyCommon, CurrencyPullCommonWeight.Value },
                    { RoomKeyUncommon, CurrencyPullUncommonWeight.Value },
                    { RoomKeyRare, CurrencyPullRareWeight.Value },
                    { RoomKeyUltra, CurrencyPullUltraRareWeight.Value },
                    { RoomKeyPullCount, GetPullCount() }
                };
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
                // Recorded only after SetCustomProperties returns, so a call that throws is tried
                // again on the next sync.
                _lastSyncedSettings = signature;
            }
            catch (Exception ex) { Log.LogWarning("金币抽奖：房间设置同步失败: " + ex.Message); }
        }
    }
}
