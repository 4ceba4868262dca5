// Stand-in for the game's own classes that the plugin reads and patches. Each does the game's plain part, so
// that the plugin's patches have something to replace or follow; saves and UI refreshes only keep a record the
// start can print. No levels, physics, networking or rendering. The patched methods are kept from inlining,
// so that every call reaches the patch.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    private static readonly List<PlayerAvatar> players = new List<PlayerAvatar>();
    private static int runCurrency;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelIsShop;
    public static int StatGetRunCurrency() => runCurrency;
    public static void StatSetRunCurrency(int value) => runCurrency = value;
    public static string DollarGetString(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
    public static List<PlayerAvatar> PlayerGetList() => players;
    /// <summary>The avatar that the local player owns.</summary>
    public static PlayerAvatar PlayerGetLocal() => players.Find(p => p.photonView.Owner == PhotonNetwork.LocalPlayer);
    public static bool InputDown(InputKey key) => InputManager.instance.keysDown.Contains(key);
}

public enum InputKey { Interact }

public class InputManager
{
    public static InputManager instance;
    /// <summary>The keys pressed down this frame.</summary>
    public readonly HashSet<InputKey> keysDown = new HashSet<InputKey>();
}

public class MetaManager
{
    public static MetaManager instance;

    private List<int> cosmeticTokens = new List<int>();
    public readonly List<CosmeticAsset> cosmeticUnlocks = new List<CosmeticAsset>();
    public int saves;

    public IReadOnlyList<int> CosmeticTokens => cosmeticTokens;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CosmeticTokenAdd(SemiFunc.Rarity _rarity)
    {
        cosmeticTokens.Add((int)_rarity);
        CosmeticTokenUI.instance?.Setup();
        Save();
    }

    internal void CosmeticTokenSpend()
    {
        if (cosmeticTokens.Count > 0) cosmeticTokens.RemoveAt(0);
    }

    public void Save() => saves++;

    public void CosmeticUnlock(CosmeticAsset _asset) => cosmeticUnlocks.Add(_asset);
}

public class CosmeticTokenUI
{
    public static CosmeticTokenUI instance;
    /// <summary>The token count on screen.</summary>
    public int shown;

    public void Setup() => shown = MetaManager.instance.CosmeticTokens.Count;
}

public class RunManager
{
    public static RunManager instance;
    public bool levelIsShop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed) => levelIsShop = false;
}

public class StatsManager
{
    public static StatsManager instance;
    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    public int saves;

    public void SaveFileSave() => saves++;
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        SemiFunc.PlayerGetList().Add(this);
    }
}

public class CosmeticAsset
{
    public SemiFunc.Rarity rarity;
}

public class ItemAttributes { }

public class ItemInfoUI
{
    public static ItemInfoUI instance;
    /// <summary>The text on screen.</summary>
    public string text = "";

    public void ItemInfoText(ItemAttributes _itemAttributes, string _message, bool _enemy) => text = _message;
}

public class CurrencyUI
{
    public static CurrencyUI instance;
    /// <summary>The run currency on screen.</summary>
    public int shown;

    public void FetchCurrency() => shown = SemiFunc.StatGetRunCurrency();
}

public class InfoTextTrigger
{
    public bool active;

    public void Disable(float _time) => active = false;
}

public class CosmeticShopMachine : MonoBehaviour
{
    public enum State { Idle = 0, RewardCurrencyIntro = 5, RewardCosmeticIntro = 8 }

    private State stateCurrent = State.Idle;
    private PlayerAvatar interactingPlayer;
    private CosmeticAsset interactingCosmeticAsset;
    private InfoTextTrigger infoTextTrigger = new InfoTextTrigger();

    /// <summary>One frame of the machine: the prompt and the idle state while idle; in a reward intro, the
    /// reward, then back to idle.</summary>
    public void Update()
    {
        if (stateCurrent == State.Idle)
        {
            InfoTextTriggerLogic();
            StateIdle();
            return;
        }
        RewardSet();
        stateCurrent = State.Idle;
        interactingPlayer = null;
        interactingCosmeticAsset = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InfoTextTriggerLogic() => ItemInfoUI.instance.ItemInfoText(null, "[E] use a cosmetic token", false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateIdle() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InteractClientRPC(int _rarity, PhotonMessageInfo _info)
    {
        var player = SemiFunc.PlayerGetList().Find(p => p.photonView.Owner == _info.Sender);
        if (player != null) InteractSet(player, _rarity);
    }

    private void InteractSet(PlayerAvatar _player, int _rarity)
    {
        interactingPlayer = _player;
        interactingCosmeticAsset = new CosmeticAsset { rarity = (SemiFunc.Rarity)_rarity };
        stateCurrent = State.RewardCosmeticIntro;
    }

    /// <summary>The interacting player's own side spends a token and unlocks the cosmetic.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RewardSet()
    {
        if (interactingPlayer != SemiFunc.PlayerGetLocal()) return;
        MetaManager.instance.CosmeticTokenSpend();
        MetaManager.instance.CosmeticUnlock(interactingCosmeticAsset);
    }
}
