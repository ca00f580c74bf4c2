/*
 * Builds the UIRoot, UIGame and window objects the plug-in reads, then opens its storage window
 * and drives it with mouse input or direct button presses. Private fields of the plug-in's window,
 * such as its panel, item list, amount texts and label map, are read by reflection through
 * HarmonyLib's Traverse. Buttons are found by the Japanese source text of their label.
 */
using System;
using HarmonyLib;
using lordaTix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The storage window and the belt-sensor panel, driven as the host drives them: input state set
/// for a frame, then the frame's Update and LateUpdate. The overlay canvas is 1920 x 1080 with its
/// origin at the bottom left, so a screen point is a canvas point.
/// </summary>
public class WindowTests : PluginHost
{
    readonly UIGame ui;
    readonly RectTransform canvas;

    public WindowTests()
    {
        var canvasObject = new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas));
        canvas = (RectTransform)canvasObject.transform; canvas.pivot = Vector2.zero; canvas.sizeDelta = new Vector2(1920, 1080);
        // The host clears UIRoot.instance before loading, so these objects are created after the
        // plug-in; the closing frame runs with them in place.
        UIRoot.instance = new GameObject("UI Root").AddComponent<UIRoot>();
        UIRoot.instance.overlayCanvas = canvasObject.GetComponent<Canvas>();
        ui = UIRoot.instance.uiGame = UIRoot.instance.gameObject.AddComponent<UIGame>();
        ui.inventoryWindow = Window<UIInventoryWindow>("Inventory Window", new Vector2(600, 500));
        ui.itemPicker = Window<UIItemPicker>("Item Picker", Vector2.zero);
        ui.gridSplit = Window<UIGridSplit>("Grid Split", Vector2.zero);
        ui.stationWindow = Window<UIStationWindow>("Station Window", Vector2.zero);
        ui.stationWindow.titleText = ui.stationWindow.gameObject.AddComponent<Text>();
        ui.handTip = Window<UIHandTip>("Hand Tip", Vector2.zero);
        ui.handTip.rtrans = (RectTransform)ui.handTip.transform;
        ui.handTip.icon = ui.handTip.gameObject.AddComponent<Image>(); ui.handTip.iconBlack = ui.handTip.icon; ui.handTip.iconbg = ui.handTip.icon;
        ui.handTip.tipText = ui.handTip.gameObject.AddComponent<Text>();
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        // With isJAJA off, labels show in English.
        Localization.isJAJA = false;
        Frames(1);
    }

    /// <summary>A window under the canvas; the closed ones have no size, so they take no clicks.</summary>
    T Window<T>(string name, Vector2 size) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(canvas, false);
        ((RectTransform)go.transform).sizeDelta = size;
        return go.GetComponent<T>();
    }

    Traverse Window() => Traverse.Create(plugin).Field("window");
    GameObject Panel => Window().Field("panel").GetValue<GameObject>();
    ItemProto[] Items => Window().Field("items").GetValue<ItemProto[]>();
    Text Status => Window().Field("statusText").GetValue<Text>();
    string Amount(int cell) => Window().Field("amounts").GetValue<Text[]>()[cell].text;
    static void Press(Image button) => button.GetComponent<Button>().onClick.Invoke();
    /// <summary>
    /// The first Text whose source string matches is returned, or null when none does.
    /// </summary>
    Text Label(string source) { foreach (var pair in Window().Field("localizedLabels").GetValue<System.Collections.Generic.Dictionary<Text, string>>()) if (pair.Value == source) return pair.Key; return null; }
    /// <summary>
    /// A button is the Image on its label's parent.
    /// </summary>
    Image Button(string source) => Label(source).transform.parent.GetComponent<Image>();

    /// <summary>The centre of a grid cell on the screen.</summary>
    Vector3 Cell(int index)
    {
        var corners = new Vector3[4];
        Window().Field("grid").GetValue<RectTransform>().GetWorldCorners(corners);
        // The grid has 14 columns at a 46-pixel pitch from its top-left corner, corners[1], plus
        // 22 to the centre. Cell 20 is column 6, row 1, so its centre is 298 right of and 68 below
        // that corner.
        return new Vector3(corners[1].x + index % 14 * 46 + 22, corners[1].y - index / 14 * 46 - 22, 0);
    }

    /// <summary>One frame with the mouse at a point and a button pressed, held or released.</summary>
    void Mouse(Vector3 at, int button = -1, bool down = false, bool held = false, bool up = false, KeyCode key = KeyCode.None)
    {
        Input.mousePosition = at;
        // The down and up flags and pressed keys last one frame. A held button stays set until a
        // frame with up releases it.
        if (button >= 0) { Input.mouseButtonDown[button] = down; Input.mouseButton[button] = held || down; Input.mouseButtonUp[button] = up; }
        if (key != KeyCode.None) Input.keysDown.Add(key);
        Frames(1);
        Array.Clear(Input.mouseButtonDown, 0, 3); Array.Clear(Input.mouseButtonUp, 0, 3); Input.keysDown.Clear();
        if (up) Input.mouseButton[button] = false;
    }

    /// <summary>
    /// 1500 of 1001 and 12 of 2001 are stocked, one on each tab.
    /// </summary>
    void Open() { Store.Add(1001, 1500); Store.Add(2001, 12); ui.inventoryWindow._OnOpen(); Frames(1); }

    [Fact]
    public void Opening_the_inventory_shows_the_storage_window_in_its_place_and_closing_hides_it()
    {
        Open();
        Assert.True(Panel.activeSelf);
        Assert.Equal(0f, ui.inventoryWindow.GetComponent<CanvasGroup>().alpha);
        // The panel sits right after the inventory window, which is made fully transparent.
        Assert.Equal(ui.inventoryWindow.transform.GetSiblingIndex() + 1, Panel.transform.GetSiblingIndex());
        Assert.Equal("1.5K", Amount(0));
        ui.inventoryWindow._OnClose(); Frames(1);
        Assert.False(Panel.activeSelf);
        ui.inventoryWindow._OnOpen(); Frames(1);
        // The panel's close button also closes the inventory window.
        Press(Button("閉じる")); Frames(1);
        Assert.False(ui.inventoryWindow.active); Assert.False(Panel.activeSelf);
    }

    [Fact]
    public void The_tabs_show_items_or_buildings_with_short_counts_that_follow_the_store()
    {
        Open();
        // Items fill rows of 14, so 1101 at index 14 starts the second row.
        Assert.Equal(1001, Items[0].ID); Assert.Equal(1101, Items[14].ID);
        Press(Button("施設"));
        Assert.Equal(2001, Items[0].ID); Assert.Equal("12", Amount(0)); Assert.Equal("0", Amount(14));
        // 12 + 999988 = 1000000 shows as 1M after one frame.
        Store.Add(2001, 999988); Frames(1);
        Assert.Equal("1M", Amount(0));
        Press(Button("アイテム"));
        Assert.Equal("1.5K", Amount(0));
    }

    [Fact]
    public void Hovering_a_cell_shows_the_items_name_and_count()
    {
        Open();
        Mouse(Cell(0));
        Assert.Equal("Iron Ore: 1,500", Status.text);
        Mouse(new Vector3(5, 5, 0));
        Assert.Equal("", Status.text);
    }

    [Fact]
    public void A_right_drag_withdraws_the_chosen_amount_into_the_hand_and_a_left_click_cancels()
    {
        Open();
        Mouse(Cell(0), 1, down: true);
        Assert.True(ui.gridSplit.active); Assert.Equal(1500, ui.gridSplit.maxCount);
        ui.gridSplit.value = 40;
        // A left click while the split dialog is open cancels it without taking anything.
        Mouse(Cell(0), 0, down: true);
        Assert.False(ui.gridSplit.active); Assert.Equal(0, GameMain.mainPlayer.inhandItemId); Assert.Equal(1500, Store.Count(1001));
        Mouse(Cell(0), 0, up: true); Mouse(Cell(0), 1, up: true);

        Mouse(Cell(0), 1, down: true);
        ui.gridSplit.value = 40;
        // Releasing the right button puts the chosen 40 in hand, taking the store from 1500 to
        // 1460.
        Mouse(Cell(0), 1, up: true);
        Assert.Equal(1001, GameMain.mainPlayer.inhandItemId); Assert.Equal(40, GameMain.mainPlayer.inhandItemCount);
        Assert.Equal(1460, Store.Count(1001));
    }

    [Fact]
    public void A_click_with_a_held_item_deposits_it()
    {
        Open();
        var player = GameMain.mainPlayer;
        player.SetHandItemId_Unsafe(1101); player.SetHandItemCount_Unsafe(30); player.SetHandItemInc_Unsafe(12);
        // Cell 20 is not the cell of 1101 (index 14), so the deposit goes by the held item and
        // also clears its spray value of 12.
        Mouse(Cell(20), 0, down: true);
        Assert.Equal(30, Store.Count(1101));
        Assert.Equal(0, player.inhandItemId); Assert.Equal(0, player.inhandItemCount); Assert.Equal(0, player.inhandItemInc);
        Assert.Equal("Deposited 30 Iron Ingot", Status.text);
    }

    [Fact]
    public void Dragging_the_title_bar_moves_the_window_inside_its_parent()
    {
        Open();
        var hits = new System.Collections.Generic.List<RaycastResult>();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = new Vector2(700, 790) }, hits);
        var handle = hits[0].gameObject.GetComponent<StorageWindowDrag>();
        var start = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = new Vector2(700, 790) };
        handle.OnBeginDrag(start);
        handle.OnDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = new Vector2(750, 760) });
        // Moving by 50 right and 30 down shifts the anchored position by the same amount.
        Assert.Equal(new Vector2(-230, -30), ((RectTransform)Panel.transform).anchoredPosition);
        handle.OnDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = new Vector2(5000, 790) });
        // A far drag is clamped so that x stops at 620.
        Assert.Equal(620f, ((RectTransform)Panel.transform).anchoredPosition.x);
        handle.OnEndDrag(start);
    }

    [Fact]
    public void Labels_follow_the_games_language()
    {
        Open();
        Assert.Equal("Dimensional Storage", Label("次元ストレージ").text); Assert.Equal("Items", Label("アイテム").text);
        Localization.isJAJA = true; Frames(1);
        Assert.Equal("次元ストレージ", Label("次元ストレージ").text); Assert.Equal("アイテム", Label("アイテム").text);
    }

    [Fact]
    public void The_monitor_panel_sets_the_belt_sensor_mode()
    {
        int belt = factory.cargoTraffic.AddBelt(10), monitor = factory.cargoTraffic.AddMonitor(belt, 0);
        int entity = factory.cargoTraffic.monitorPool[monitor].entityId;
        var window = Window<UIMonitorWindow>("Monitor Window", new Vector2(300, 200));
        // The monitor window is set up by hand and updated once before its buttons are pressed.
        window.factory = factory; window.cargoTraffic = factory.cargoTraffic; window.monitorId = monitor; window.active = true;
        window._OnUpdate();
        UIItemPicker.choice = LDB.items.Select(1201);
        // The picker's choice, 1201, becomes the Output item, and the panel text then reads Supply
        // / Gear.
        Press(Button("供給")); window._OnUpdate();
        Assert.Equal(SensorMode.Output, plugin.State.Sensor(factory.planetId, entity).mode); Assert.Equal(1201, plugin.State.Sensor(factory.planetId, entity).item);
        Assert.Equal("Supply / Gear", Window().Field("monitorText").GetValue<Text>().text);
        Press(Button("回収"));
        Assert.Equal(SensorMode.Input, plugin.State.Sensor(factory.planetId, entity).mode);
        Press(Button("通常"));
        // The normal-mode button removes the sensor entry rather than keeping a Normal one.
        Assert.Empty(plugin.State.sensors);
    }
}
