/*
 * Stand-in for the factory game's UI (global namespace): the windows the plug-in patches or
 * reads, the amount popup and item picker whose answers the host sets, the realtime tip that
 * records what it shows, and the input and audio helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A window that the game opens and closes itself.</summary>
public class ManualBehaviour : MonoBehaviour { public bool active; }

public class UIInventoryWindow : ManualBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void _OnOpen() { active = true; gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void _OnClose() { active = false; gameObject.SetActive(false); }
}

public class UIBlueprintInspector : ManualBehaviour
{
    public enum EUsage { None, Browser, BlueprintPaste }
    public EUsage usage;
    /// <summary>Package counts of the blueprint's buildings, re-read on a package change.</summary>
    public readonly Dictionary<int, int> counts = new Dictionary<int, int>();
    public void OnPlayerPackageChange() { foreach (int item in new List<int>(counts.Keys)) counts[item] = GameMain.mainPlayer.package.GetItemCount(item); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void _OnUpdate() { }
}

public class UIMonitorWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public CargoTraffic cargoTraffic;
    public int monitorId;
    public RectTransform monitorWindowRect;
    public bool monitorAvailable => factory != null && monitorId > 0 && monitorId < cargoTraffic.monitorCursor && cargoTraffic.monitorPool[monitorId].id == monitorId;
    [MethodImpl(MethodImplOptions.NoInlining)] public void _OnUpdate() { }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public PlanetFactory factory; public int assemblerId;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnIncSwitchClick() { factory.factorySystem.assemblerPool[assemblerId].forceAccMode ^= true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnManualServingContentChange() { factory.factorySystem.assemblerPool[assemblerId].UpdateNeeds(); }
}

public class UILabWindow : ManualBehaviour
{
    public PlanetFactory factory; public int labId;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnIncSwitchClick() { factory.factorySystem.labPool[labId].forceAccMode ^= true; }
    /// <summary>Choosing a matrix recipe puts the lab in recipe mode on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnItemButtonClick(int index) { RecipeProto recipe = LDB.recipes.dataArray[index]; factory.factorySystem.labPool[labId].SetFunction(false, recipe.ID, 0, factory.entitySignPool); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPlayerIntendToTransferItems(int _itemId, int _itemCount, int _itemInc) { factory.factorySystem.labPool[labId].matrixServed[_itemId - 6001] += _itemCount * 3600; }
}

public class UIMechaMatsGroup : ManualBehaviour
{
    public StorageComponent target; public int itemId;
    void Transfer(int count) { int taken = GameMain.mainPlayer.package.TakeItem(itemId, count, out int inc); if (taken > 0) target.AddItem(itemId, taken, inc, out _); }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnTransferItemClick(int index) => Transfer(1);
    [MethodImpl(MethodImplOptions.NoInlining)] void OnTransferHalfClick(int index) => Transfer((GameMain.mainPlayer.package.GetItemCount(itemId) + 1) / 2);
    [MethodImpl(MethodImplOptions.NoInlining)] void OnTransferAllClick(int index) => Transfer(GameMain.mainPlayer.package.GetItemCount(itemId));
}

public class UIControlPanelObjectEntry : ManualBehaviour
{
    public int itemId, count, replenished;
    [MethodImpl(MethodImplOptions.NoInlining)] void ReplenishItems() => replenished += GameMain.mainPlayer.package.TakeItem(itemId, count, out _);
}

public class UITurretWindow : ManualBehaviour
{
    public PlanetFactory factory; public int turretId;
    /// <summary>Fills the turret up to one stack with the first ammo of its type, in item table order, that the package holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnHandFillAmmoButtonClick()
    {
        ref TurretComponent turret = ref factory.defenseSystem.turrets.buffer[turretId];
        foreach (ItemProto item in LDB.items.dataArray)
            if (item.AmmoType == turret.ammoType && item.AmmoType != EAmmoType.None)
            {
                int taken = GameMain.mainPlayer.package.TakeItem(item.ID, item.StackSize - turret.itemCount, out int inc);
                if (taken > 0 && turret.SetNewItem(item.ID, (short)(turret.itemCount + taken), (short)(turret.itemInc + inc))) return;
            }
    }
}

public class UIGridSplit : ManualBehaviour
{
    public int itemId, maxCount;
    /// <summary>The amount the player set in the popup; the host sets it.</summary>
    public int value;
}

public class UIItemPicker : ManualBehaviour
{
    /// <summary>The item the player picks; the host sets it before the picker opens.</summary>
    public static ItemProto choice;
    public static void Popup(Vector2 pos, Action<ItemProto> _onReturn) => _onReturn?.Invoke(choice);
}

public class UIHandTip : ManualBehaviour { public RectTransform rtrans; public Image icon, iconBlack, iconbg; public Text tipText; }
public class UIStationWindow : ManualBehaviour { public Text titleText; }

public class UIGame : MonoBehaviour
{
    public UIInventoryWindow inventoryWindow;
    public UIItemPicker itemPicker;
    public UIGridSplit gridSplit;
    public UIHandTip handTip;
    public UIStationWindow stationWindow;
    public void ShutPlayerInventory() { if (inventoryWindow.active) inventoryWindow._OnClose(); }
    public void OpenGridSplit(int itemId, int count, Vector3 pos) { gridSplit.itemId = itemId; gridSplit.maxCount = count; gridSplit.active = true; }
    /// <summary>Closes the popup and returns the amount set in it, at most the maximum.</summary>
    public int CloseGridSplit() { gridSplit.active = false; return Math.Min(gridSplit.value, gridSplit.maxCount); }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;
}

public static class UIRealtimeTip
{
    public static readonly List<string> shown = new List<string>();
    public static void Popup(string message, bool sound) => shown.Add(message);
}

public static class VFInput
{
    /// <summary>Marks a mouse button's press as taken by a window; the game's own input handling is not simulated.</summary>
    public static void UseMouseLeft() { }
    public static void UseMouseRight() { }
}

public static class VFAudio
{
    public static void Create(string name, Transform follow, Vector3 pos, bool play) { }
}
