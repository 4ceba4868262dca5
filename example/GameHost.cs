// The start: plays the host's part for the plugin. It registers the plugin with the loader and adds it to a
// game object, as BepInEx does, builds the game's stand-in world, then turns one game event a line from
// standard input into calls on that world and prints what the game holds after each.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MoreTaxTokensSimple;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class GameHost
{
    public static MoreTaxTokensPlugin Plugin { get; private set; }

    public readonly Player HostPlayer = new Player();
    public readonly MetaManager HostMeta = new MetaManager();
    public readonly CosmeticShopMachine Machine;
    public Player ClientPlayer { get; private set; }
    public MetaManager ClientMeta { get; private set; }

    /// <summary>Loads the plugin once per process, as the loader does at start.</summary>
    public static void LoadPlugin()
    {
        if (Plugin != null) return;
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(MoreTaxTokensPlugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        Plugin = new GameObject().AddComponent<MoreTaxTokensPlugin>();
    }

    /// <summary>A new single-player run: the managers and UIs, the local player away from the shop machine.</summary>
    public GameHost()
    {
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = HostPlayer;
        SemiFunc.PlayerGetList().Clear();
        SemiFunc.StatSetRunCurrency(0);
        MetaManager.instance = HostMeta;
        CosmeticTokenUI.instance = new CosmeticTokenUI();
        RunManager.instance = new RunManager();
        StatsManager.instance = new StatsManager();
        InputManager.instance = new InputManager();
        ItemInfoUI.instance = new ItemInfoUI();
        CurrencyUI.instance = new CurrencyUI();
        Machine = NewNetworkObject(HostPlayer, 1).AddComponent<CosmeticShopMachine>();
        NewNetworkObject(HostPlayer, 2).AddComponent<PlayerAvatar>().transform.position = new Vector3(10, 0, 0);
    }

    private static GameObject NewNetworkObject(Player owner, int viewId)
    {
        var gameObject = new GameObject();
        var view = gameObject.AddComponent<PhotonView>();
        view.Owner = owner;
        view.ViewID = viewId;
        return gameObject;
    }

    public void Handle(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        ItemInfoUI.instance.text = "";
        switch (words.FirstOrDefault())
        {
            case "box":
                MetaManager.instance.CosmeticTokenAdd((SemiFunc.Rarity)int.Parse(words[1]));
                break;
            case "level":
                RunManager.instance.ChangeLevel(true, false);
                break;
            case "money":
                SemiFunc.StatSetRunCurrency(int.Parse(words[1]));
                break;
            case "shop":
                RunManager.instance.levelIsShop = true;
                SemiFunc.PlayerGetLocal().transform.position = Machine.transform.position;
                Machine.Update();
                break;
            case "e":
                InputManager.instance.keysDown.Add(InputKey.Interact);
                Machine.Update();
                InputManager.instance.keysDown.Clear();
                Machine.Update();
                break;
            case "room":
                PhotonNetwork.CurrentRoom = new Room();
                ClientPlayer = new Player();
                ClientMeta = new MetaManager();
                NewNetworkObject(ClientPlayer, 3).AddComponent<PlayerAvatar>().transform.position = Machine.transform.position;
                break;
            case "as":
                bool host = words[1] == "host";
                PhotonNetwork.LocalPlayer = host ? HostPlayer : ClientPlayer;
                MetaManager.instance = host ? HostMeta : ClientMeta;
                break;
            default:
                Console.WriteLine("unknown event: " + line);
                break;
        }
    }

    /// <summary>What the game holds on the current side: tokens, run currency, the save's dictionaries, the
    /// unlocked cosmetics and the machine's prompt.</summary>
    public string Status()
    {
        var save = StatsManager.instance.dictionaryOfDictionaries.Select(d => d.Key + "{" + string.Join(",", d.Value.Select(e => e.Key + "=" + e.Value)) + "}");
        return $"tokens={MetaManager.instance.CosmeticTokens.Count} money={SemiFunc.StatGetRunCurrency()} save=[{string.Join(" ", save)}] " +
               $"unlocked=[{string.Join(",", MetaManager.instance.cosmeticUnlocks.Select(a => a.rarity))}] prompt={ItemInfoUI.instance.text}";
    }

    public static void Main()
    {
        LoadPlugin();
        var game = new GameHost();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            game.Handle(line);
            Console.WriteLine(game.Status());
        }
    }
}
