/*
 * Builds and runs a storage window placed beside the game's inventory window, plus a small mode
 * panel next to the belt monitor window. SyncNativeInventory hides the native inventory through a
 * CanvasGroup and shows or hides the storage panel, which is built on its first show. Update runs
 * every frame. It recounts once per game tick, sends clicks over the 14 by 8 grid to Deposit or to
 * the BeginSplit/EndSplit withdrawal pair, and keeps the hover line current. These paths share the
 * split flags, the displayed-count caches and the timed status message, so a change to one must
 * keep the others in step. UpdateMonitor reads sensor settings from plugin.State and writes them
 * back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace lordaTix;

internal sealed class StorageWindow
{
    /// <summary>
    /// Hides the native inventory by zeroing alpha and turning off interaction and raycasts on its
    /// CanvasGroup, adding a group if none exists. The three original values are captured only when
    /// a group is first taken, so repeated masking never records the hidden values. Unmasking
    /// destroys a group this code added, or restores the saved values on a group that already
    /// existed.
    /// </summary>
    private void MaskNative(UIInventoryWindow native, bool mask)
    {
        if (!mask)
        {
            if (nativeGroup != null)
            {
                if (ownsNativeGroup) UnityEngine.Object.Destroy(nativeGroup);
                else
                {
                    nativeGroup.alpha = nativeAlpha;
                    nativeGroup.interactable = nativeInteractable;
                    nativeGroup.blocksRaycasts = nativeRaycasts;
                }
            }
            // Cleared so the next mask call reads the group and its values afresh.
            nativeGroup = null;
            return;
        }
        // Masking needs a window; with none, nothing is captured or changed.
        if (native == null) return;
        if (nativeGroup == null)
        {
            nativeGroup = native.GetComponent<CanvasGroup>();
            ownsNativeGroup = nativeGroup == null;
            if (ownsNativeGroup) nativeGroup = native.gameObject.AddComponent<CanvasGroup>();
            nativeAlpha = nativeGroup.alpha;
            nativeInteractable = nativeGroup.interactable;
            nativeRaycasts = nativeGroup.blocksRaycasts;
        }
        nativeGroup.alpha = 0; nativeGroup.interactable = false; nativeGroup.blocksRaycasts = false;
    }

    /// <summary>
    /// Masking follows the enabled flag alone, while the storage panel also needs the native window
    /// to be active. So when the flag is on but the native window is closed, the native window
    /// stays masked and the storage panel hides.
    /// </summary>
    internal void SyncNativeInventory()
    {
        UIInventoryWindow native = UIRoot.instance?.uiGame?.inventoryWindow;
        bool desired = PlayerInventoryPatches.Enabled;
        MaskNative(native, desired);
        if (!desired || native == null || !native.active)
        {
            HideInventory();
            return;
        }
        ShowInventory();
        AlignNativeLayer(native);
    }

    private void AlignNativeLayer(UIInventoryWindow native)
    {
        // Does nothing until Build has made the panel.
        if (panel == null || native == null || native.transform.parent == null) return;

        // Keep both windows in the same canvas/sort group.
        if (panel.transform.parent != native.transform.parent)
            panel.transform.SetParent(native.transform.parent, false);

        // When the panel comes earlier among the siblings, removing it shifts the native window
        // down by one, hence the decrement. Example: panel at 2 and native at 5 gives 4.
        // SetSiblingIndex(5) then leaves native at 4 and the panel right after it at 5, drawn on
        // top.
        int nativeIndex = native.transform.GetSiblingIndex();
        if (panel.transform.GetSiblingIndex() < nativeIndex) nativeIndex--;
        panel.transform.SetSiblingIndex(nativeIndex + 1);
    }

    private void ShowInventory()
    {
        // Build leaves panel null when the item picker is missing, which the second check covers.
        // Items are reloaded only on the change from hidden to shown.
        if (panel == null) Build();
        if (panel == null || panel.activeSelf) return;
        panel.SetActive(true);
        RefreshItems();
    }
    private void HideInventory()
    {
        // Any open amount popup is closed first so it is not left behind without its window.
        CancelSplit();
        if (panel != null) panel.SetActive(false);
    }
    /// <summary>
    /// With the patch on, closing goes through the game's own inventory shut so both windows close
    /// together; otherwise only this panel hides.
    /// </summary>
    private void RequestClose()
    {
        if (PlayerInventoryPatches.Enabled)
            UIRoot.instance?.uiGame?.ShutPlayerInventory();
        else HideInventory();
    }
    /// <summary>
    /// Shows a message for two seconds of unscaled time. Update's hover text waits until
    /// messageUntil, and clearing hoverDisplayed makes the hover line rewrite once the message
    /// ends. Needs Build to have run, because statusText is created there.
    /// </summary>
    private void Status(string text)
    {
        statusText.text = text;
        messageUntil = Time.unscaledTime + 2f;
        hoverDisplayed = false;
    }
    /// <summary>
    /// Called every frame from Update and UpdateMonitor, but does work only when the language flag
    /// flips. Every label made by TextAt is then retranslated from its stored source text. Status
    /// and hover text are dropped because they were built in the old language.
    /// </summary>
    private void RefreshLanguage()
    {
        bool current = Localization.isJAJA;
        if (current == lastJapanese) return;
        lastJapanese = current;
        foreach (KeyValuePair<Text, string> pair in localizedLabels)
            if (pair.Key != null) pair.Key.text = UiText.Label(pair.Value);
        if (statusText != null) statusText.text = "";
        hoverDisplayed = false;
        messageUntil = 0;
    }

    private readonly Plugin plugin;
    private readonly Vector3[] monitorCorners = new Vector3[4];
    private GameObject panel, monitorPanel;
    private CanvasGroup nativeGroup;
    private float nativeAlpha;
    private bool nativeInteractable, nativeRaycasts, ownsNativeGroup;
    private RectTransform grid;
    /// <summary>
    /// Parallel per-cell arrays for the 112 grid cells, indexed row * 14 + col, which is the same
    /// index MouseCell returns.
    /// </summary>
    private readonly Text[] amounts = new Text[112];
    private readonly Image[] icons = new Image[112];
    private readonly ItemProto[] items = new ItemProto[112];
    /// <summary>
    /// 1 selects the item tab and 2 the facility tab; the value is passed to GridLayout.Index.
    /// </summary>
    private int currentType = 1;
    private Text statusText, monitorText;
    private Image itemTab, facilityTab;
    /// <summary>
    /// Maps each created label to its untranslated source text, for RefreshLanguage.
    /// </summary>
    private readonly Dictionary<Text, string> localizedLabels = new();
    private Image normalSensorButton, outputSensorButton, inputSensorButton;
    /// <summary>
    /// The item whose amount popup is open; it means something only while splitting is true.
    /// </summary>
    private int splitItem;
    /// <summary>
    /// The suppress flags keep a mouse button swallowed until it is released after a split ends or
    /// is cancelled, so the same press is not read again as a deposit or a new withdrawal.
    /// </summary>
    private bool splitting, suppressLeft, suppressRight;
    private UIMonitorWindow monitorWindow;
    private bool hoverDisplayed, lastJapanese;
    private float messageUntil;
    /// <summary>
    /// Game tick at or after which Update recounts the cells.
    /// </summary>
    private long nextNumbersUpdate;
    private int displayedHoverItem;
    /// <summary>
    /// Last count and item id written to each cell's text. They let unchanged text skip a rewrite
    /// and also feed the hover line.
    /// </summary>
    private readonly long[] displayedCounts = new long[112];
    private readonly int[] displayedItems = new int[112];

    internal StorageWindow(Plugin p) { plugin = p; }
    internal void Hide()
    {
        HideInventory();
        if (monitorPanel != null) monitorPanel.SetActive(false);
    }
    internal void Destroy()
    {
        // Unmasks with no window so the native inventory gets its look and input back.
        MaskNative(null, false);
        CancelSplit();
        if (panel != null) UnityEngine.Object.Destroy(panel);
        if (monitorPanel != null) UnityEngine.Object.Destroy(monitorPanel);
    }
    private void CancelSplit()
    {
        // Closes the game's split popup only when this window opened one.
        if (splitting && UIRoot.instance?.uiGame != null)
            UIRoot.instance.uiGame.CloseGridSplit();
        splitting = false; splitItem = 0;
    }

    /// <summary>
    /// Does nothing if the item picker is missing, because the panel is parented next to it. Layout
    /// uses top-left anchored coordinates from Place, so a negative y moves an element down.
    /// </summary>
    private void Build()
    {
        UIGame ui = UIRoot.instance?.uiGame;
        if (ui?.itemPicker == null) return;
        panel = Box("Dimensional Storage Inventory", ui.itemPicker.transform.parent, new Vector2(680, 530), new Vector2(-280, 0));
        RectTransform rt = (RectTransform)panel.transform;
        panel.GetComponent<Image>().color = new Color(0.37f, 0.36f, 0.35f, 0.98f);
        Frame(rt, new Vector2(680, 530));
        TextAt(rt, "次元ストレージ", new Vector2(16, -10), new Vector2(400, 30), 20);
        // Dedicated title drag region so the close button and item grid retain
        // normal click/drag ownership.
        GameObject dragArea = new("Title drag area", typeof(RectTransform), typeof(Image), typeof(StorageWindowDrag));
        dragArea.transform.SetParent(rt, false);
        Place((RectTransform)dragArea.transform, Vector2.zero, new Vector2(570, 42));
        dragArea.GetComponent<Image>().color = Color.clear;
        dragArea.GetComponent<StorageWindowDrag>().window = rt;
        ButtonAt(rt, "閉じる", new Vector2(582, -10), new Vector2(82, 28), RequestClose);
        itemTab = ButtonAt(rt, "アイテム", new Vector2(16, -50), new Vector2(105, 30), () => { currentType = 1; RefreshItems(); });
        facilityTab = ButtonAt(rt, "施設", new Vector2(131, -50), new Vector2(105, 30), () => { currentType = 2; RefreshItems(); });

        GameObject g = new("Dimensional Storage Item Grid", typeof(RectTransform), typeof(Image)); g.transform.SetParent(rt, false);
        grid = (RectTransform)g.transform; Place(grid, new Vector2(18, -94), new Vector2(644, 368));
        g.GetComponent<Image>().color = new Color(.2f, .2f, .2f, 1);
        // Each cell is 45 units on a 46-unit pitch, leaving a 1-unit gap. 14 columns span 644
        // units, the grid's width, and 8 rows span 368.
        for (int i = 0; i < 112; i++)
        {
            int col = i % 14, row = i / 14;
            GameObject cell = new("Dimensional Storage Cell " + i, typeof(RectTransform), typeof(Image));
            cell.transform.SetParent(grid, false);
            Place((RectTransform)cell.transform, new Vector2(col * 46, -row * 46), new Vector2(45, 45));
            cell.GetComponent<Image>().color = new Color(.29f, .29f, .28f, 1);
            GameObject icon = new("Icon", typeof(RectTransform), typeof(Image)); icon.transform.SetParent(cell.transform, false);
            Place((RectTransform)icon.transform, new Vector2(3, -3), new Vector2(40, 40)); icons[i] = icon.GetComponent<Image>(); icons[i].preserveAspect = true;
            // The amount sits over the lower part of the icon and is moved to the last sibling so
            // it draws above it.
            Text amount = TextAt(cell.transform, "", new Vector2(1, -26), new Vector2(44, 20), 12); amount.alignment = TextAnchor.MiddleRight;
            amount.color = new Color(.62f, .95f, 1f, 1f); amount.horizontalOverflow = HorizontalWrapMode.Overflow;
            amount.verticalOverflow = VerticalWrapMode.Overflow; amount.enabled = true; amount.transform.SetAsLastSibling();
            Shadow s = amount.gameObject.AddComponent<Shadow>(); s.effectColor = Color.black; s.effectDistance = new Vector2(1, -1); amounts[i] = amount;
        }
        TextAt(rt, "右ドラッグ：取り出し ／ 持ったアイテムをドロップ：入庫", new Vector2(16, -471), new Vector2(648, 23), 14);
        statusText = TextAt(rt, "", new Vector2(16, -499), new Vector2(648, 23), 14);
        // Built hidden; ShowInventory activates it and fills it.
        panel.SetActive(false);
    }

    private void RefreshItems()
    {
        // The current tab gets the lighter tint.
        if (itemTab != null) itemTab.color = currentType == 1 ? new Color(.40f, .44f, .44f, 1) : new Color(.31f, .31f, .30f, 1);
        if (facilityTab != null) facilityTab.color = currentType == 2 ? new Color(.40f, .44f, .44f, 1) : new Color(.31f, .31f, .30f, 1);
        // All slots are cleared, then each proto goes to the cell GridLayout.Index gives for its
        // GridIndex on this tab; negative results are left out. If two protos map to the same
        // cell, the later one in dataArray wins.
        Array.Clear(items, 0, items.Length);
        foreach (ItemProto proto in LDB.items.dataArray)
        {
            int i = GridLayout.Index(proto.GridIndex, currentType);
            if (i >= 0) items[i] = proto;
        }
        // Empty cells have their icon disabled rather than showing a blank sprite.
        for (int i = 0; i < 112; i++) { icons[i].sprite = items[i]?.iconSprite; icons[i].enabled = items[i] != null; }
        RefreshNumbers();
    }

    private void RefreshNumbers()
    {
        // Schedules the next recount for the following tick, so Update recounts at most once per
        // tick. Resetting displayedHoverItem forces the hover line to be rebuilt with the new
        // counts.
        nextNumbersUpdate = GameMain.gameTick + 1;
        displayedHoverItem = 0;
        for (int i = 0; i < 112; i++)
        {
            if (amounts[i] == null) continue;
            Text text = amounts[i];
            int itemId = items[i]?.ID ?? 0;
            long count = itemId == 0 ? 0 : plugin.State.inventory.Count(itemId);
            // Text is rewritten only when it is empty or when its item or count differs from the
            // cache. Zero stock prints "0" directly; any other count goes through
            // GridLayout.Amount.
            if (text.text == null || text.text.Length <= 0 || displayedItems[i] != itemId || displayedCounts[i] != count)
            {
                displayedItems[i] = itemId; displayedCounts[i] = count;
                text.enabled = true;
                text.text = itemId == 0 ? "" : count == 0 ? "0" : GridLayout.Amount(count);
            }
        }
    }

    private readonly List<RaycastResult> hits = new();
    /// <summary>
    /// Returns the grid cell under the mouse, or -1. The topmost raycast hit must lie inside the
    /// grid, so any window drawn above it blocks the cell. Grid-local coordinates start at the
    /// top-left with y negative going down. For example, p = (100, -50) gives col 2, row 1, cell
    /// 16. Points in the 1-unit gaps count for the cell to their left or above.
    /// </summary>
    private int MouseCell()
    {
        if (grid == null || EventSystem.current == null) return -1;
        PointerEventData eventData = new(EventSystem.current) { position = Input.mousePosition };
        hits.Clear();
        EventSystem.current.RaycastAll(eventData, hits);
        if (hits.Count == 0 || !hits[0].gameObject.transform.IsChildOf(grid)) return -1;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(grid, Input.mousePosition, UIRoot.instance.overlayCanvas.worldCamera, out Vector2 p)) return -1;
        int col = Mathf.FloorToInt(p.x / 46), row = Mathf.FloorToInt(-p.y / 46);
        if (col < 0 || col >= 14 || row < 0 || row >= 8) return -1;
        return row * 14 + col;
    }

    internal void Update()
    {
        RefreshLanguage();
        if (panel != null && panel.activeSelf)
        {
            if (GameMain.gameTick >= nextNumbersUpdate) RefreshNumbers();
            // The popup was closed some other way. The right button stays suppressed so that its
            // release does not count.
            if (splitting && !UIRoot.instance.uiGame.gridSplit.active) { splitting = false; splitItem = 0; suppressRight = true; }
            // A left click while splitting cancels the withdrawal and swallows both buttons until
            // they are released.
            if (splitting && Input.GetMouseButtonDown(0)) { CancelSplit(); suppressLeft = true; suppressRight = true; Status(UiText.T("取り出しをキャンセルしました", "Withdrawal cancelled")); }
            // Read before the flags below can clear, so the frame on which a button is released is
            // still ignored.
            bool suppressed = suppressLeft || suppressRight;
            if (suppressLeft) { VFInput.UseMouseLeft(); if (!Input.GetMouseButton(0)) suppressLeft = false; }
            if (suppressRight) { VFInput.UseMouseRight(); if (!Input.GetMouseButton(1)) suppressRight = false; }
            // Releasing the right button or pressing Enter confirms the chosen amount.
            if (!suppressed && splitting && (Input.GetMouseButtonUp(1) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) EndSplit();
            int cell = MouseCell();
            if (!suppressed && !splitting && cell >= 0)
            {
                if (Input.GetMouseButtonDown(1) && items[cell] != null)
                {
                    BeginSplit(items[cell].ID);
                    VFInput.UseMouseRight();
                }
                // Fires on both left press and left release, so either clicking on a cell or
                // dragging a held item there and letting go stores it.
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
                {
                    Deposit(); VFInput.UseMouseLeft();
                }
                // The hover line waits for any status message to expire. It rewrites only when the
                // hovered item changes or after hover was cleared.
                if (!splitting && items[cell] != null && Time.unscaledTime >= messageUntil)
                {
                    if (!hoverDisplayed || displayedHoverItem != items[cell].ID)
                    {
                        statusText.text = UiText.ItemName(items[cell]) + ": " + displayedCounts[cell].ToString("N0") + UiText.T(" 個", "");
                        displayedHoverItem = items[cell].ID;
                    }
                    hoverDisplayed = true;
                }
            }
            // Off any item, hover text is cleared, and so is an expired message; a message that
            // has not yet expired stays.
            if (!splitting && (cell < 0 || items[cell] == null)) { if (hoverDisplayed || Time.unscaledTime >= messageUntil) statusText.text = ""; hoverDisplayed = false; }
        }
        // The monitor panel closes whenever its native monitor window is gone or inactive.
        if (monitorPanel != null && (monitorWindow == null || !monitorWindow.active))
            monitorPanel.SetActive(false);
    }

    /// <summary>
    /// Puts the held-item tip above the storage panel and stops it from taking clicks. Only the
    /// lowest common ancestor matters. Walking up from the panel's parent, the first ancestor that
    /// also holds the tip is where the two branches are compared.
    /// </summary>
    internal void RaiseHandOverlay()
    {
        if (panel == null || !panel.activeSelf) return;
        UIHandTip tip = UIRoot.instance?.uiGame?.handTip;
        if (tip == null || tip.rtrans == null) return;

        Transform tipTransform = tip.rtrans, windowTransform = panel.transform;
        // Compare siblings at the first common ancestor; comparing their world
        // Z values is not a valid order key when peer transforms differ in Z.
        for (Transform parent = windowTransform.parent; parent != null; parent = parent.parent)
        {
            Transform tipChild = tipTransform;
            while (tipChild != null && tipChild.parent != parent) tipChild = tipChild.parent;
            if (tipChild == null) continue;
            Transform windowChild = windowTransform;
            while (windowChild.parent != parent) windowChild = windowChild.parent;
            if (tipChild == windowChild) continue;
            // The tip's branch already draws later, so no reorder is needed.
            if (tipChild.GetSiblingIndex() > windowChild.GetSiblingIndex()) break;
            tipChild.SetAsLastSibling();
            break;
        }

        // The tip graphics stop taking raycasts so that MouseCell's topmost hit is the grid cell
        // under the tip, not the tip itself.
        tip.icon.raycastTarget = false;
        tip.iconBlack.raycastTarget = false;
        tip.iconbg.raycastTarget = false;
        tip.tipText.raycastTarget = false;
        // While an item is held over the grid, the tip icons are forced on.
        if (GameMain.mainPlayer != null && GameMain.mainPlayer.inhandItemId > 0 && MouseCell() >= 0)
        {
            tip.icon.enabled = true;
            tip.iconBlack.enabled = true;
            tip.iconbg.enabled = true;
        }
    }

    private void Deposit()
    {
        if (splitting) return;
        // The hand is read before DepositHand so the message can name the item that went in.
        int id = GameMain.mainPlayer.inhandItemId;
        int deposited = plugin.DepositHand();
        if (deposited > 0)
        {
            VFAudio.Create("transfer-item", null, Vector3.zero, true);
            Status(UiText.T((UiText.ItemName(LDB.items.Select(id)) ?? id.ToString()) + " を " + deposited.ToString("N0") + " 個入庫しました", "Deposited " + deposited.ToString("N0") + " " + (UiText.ItemName(LDB.items.Select(id)) ?? id.ToString())));
            RefreshNumbers();
        }
    }

    /// <summary>
    /// Opens the game's amount popup, capped at the stored count. It needs the plugin ready, an
    /// empty hand and no popup already open. The long count is clamped to int; for example,
    /// 3,000,000,000 stored gives a maximum of 2,147,483,647.
    /// </summary>
    internal void BeginSplit(int item)
    {
        if (!plugin.Ready || splitting || GameMain.mainPlayer.inhandItemId != 0 || UIRoot.instance.uiGame.gridSplit.active) return;
        int max = (int)Math.Min(int.MaxValue, plugin.State.inventory.Count(item));
        if (max <= 0) return;
        UIRoot.instance.uiGame.OpenGridSplit(item, max, Input.mousePosition);
        // Moved to the front so it draws above the storage panel.
        UIRoot.instance.uiGame.gridSplit.transform.SetAsLastSibling();
        splitItem = item; splitting = true;
    }
    /// <summary>
    /// Closes the popup and takes the chosen count. The split state is cleared before Withdraw, so
    /// it ends cleared whatever Withdraw returns. A return of 0 or less shows the failure message.
    /// </summary>
    internal void EndSplit()
    {
        if (!splitting) return;
        int count = UIRoot.instance.uiGame.CloseGridSplit();
        int item = splitItem; splitting = false; splitItem = 0;
        int withdrawn = plugin.Withdraw(item, count);
        Status(withdrawn > 0 ? UiText.T((UiText.ItemName(LDB.items.Select(item)) ?? item.ToString()) + " を " + withdrawn.ToString("N0") + " 個取り出しました", "Withdrew " + withdrawn.ToString("N0") + " " + (UiText.ItemName(LDB.items.Select(item)) ?? item.ToString())) : UiText.T("取り出せませんでした。在庫とカーソルの状態を確認してください。", "Cannot withdraw. Check stock and held items."));
        RefreshNumbers();
    }

    /// <summary>
    /// Hides the panel when no monitor is available. Otherwise it builds the panel on first use,
    /// reads the sensor for the monitor's entity on this planet, and retints the three buttons on
    /// every call.
    /// </summary>
    internal void UpdateMonitor(UIMonitorWindow native)
    {
        RefreshLanguage();
        if (!native.monitorAvailable) { if (monitorPanel != null) monitorPanel.SetActive(false); return; }
        monitorWindow = native;
        if (monitorPanel == null)
        {
            monitorPanel = Box("Dimensional Storage Monitor", native.transform.parent, new Vector2(260f, 178f), Vector2.zero);
            monitorPanel.GetComponent<Image>().color = new Color(.37f, .36f, .35f, .98f);
            RectTransform rt = (RectTransform)monitorPanel.transform; rt.pivot = new Vector2(0, 1);
            Frame(rt, new Vector2(260, 178));
            monitorText = TextAt(rt, "", new Vector2(12, -10), new Vector2(236, 28), 14);
            monitorText.resizeTextForBestFit = true;
            monitorText.resizeTextMinSize = 10;
            monitorText.resizeTextMaxSize = 14;
            normalSensorButton = ButtonAt(rt, "通常", new Vector2(12, -48), new Vector2(236, 32), () => SetMode(SensorMode.Normal));
            outputSensorButton = ButtonAt(rt, "供給", new Vector2(12, -90), new Vector2(236, 32), SelectSensorOutput);
            inputSensorButton = ButtonAt(rt, "回収", new Vector2(12, -132), new Vector2(236, 32), () => SetMode(SensorMode.Input));
        }
        monitorPanel.SetActive(true);
        SensorSetting s = plugin.State.Sensor(native.factory.planetId, native.cargoTraffic.monitorPool[native.monitorId].entityId);
        // Output mode also shows the chosen item, or a note that none is set.
        monitorText.text = s.mode == SensorMode.Normal ? UiText.Label("通常") : s.mode == SensorMode.Input ? UiText.Label("回収") : UiText.Label("供給") + " / " + (UiText.ItemName(LDB.items.Select(s.item)) ?? UiText.T("品目未指定", "No item selected"));
        SensorColor(normalSensorButton, s.mode == SensorMode.Normal);
        SensorColor(outputSensorButton, s.mode == SensorMode.Output);
        SensorColor(inputSensorButton, s.mode == SensorMode.Input);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is the
        // top-right corner. With the pivot at top-left, the panel's top-left corner sits 10 units
        // right of the native window's top-right corner.
        RectTransform w = native.monitorWindowRect != null ? native.monitorWindowRect : (RectTransform)native.transform;
        w.GetWorldCorners(monitorCorners);
        Vector3 right = monitorPanel.transform.parent.InverseTransformPoint(monitorCorners[2]);
        monitorPanel.transform.localPosition = new Vector3(right.x + 10, right.y, 0);
    }
    /// <summary>
    /// Opens the game's item picker; the picked item is saved as output mode together with that
    /// item.
    /// </summary>
    private void SelectSensorOutput()
    {
        if (monitorWindow == null || !monitorWindow.monitorAvailable) return;
        PlanetFactory factory = monitorWindow.factory;
        int capturedMonitorId = monitorWindow.monitorId;
        int capturedEntityId = factory.cargoTraffic.monitorPool[capturedMonitorId].entityId;

        // Keep picking independent from detached UI references. A second
        // click changes the callback target instead of a stale window target.
        UIItemPicker.Popup(new Vector2(-350, 200), (ItemProto item) =>
        {
            // The pick arrives later. The slot must still be in range and still hold the same
            // monitor id and entity, so a pick for a monitor that was removed or replaced is
            // dropped. A null item changes nothing.
            if (item != null && capturedMonitorId < factory.cargoTraffic.monitorPool.Length)
            {
                MonitorComponent current = factory.cargoTraffic.monitorPool[capturedMonitorId];
                if (current.id == capturedMonitorId && current.entityId == capturedEntityId)
                    plugin.State.SetSensor(factory.planetId, capturedEntityId, SensorMode.Output, item.ID);
            }
        });
        // The picker is moved to the front so it draws above both panels.
        UIRoot.instance.uiGame.itemPicker.transform.SetAsLastSibling();
    }
    /// <summary>
    /// Normal and input modes store item 0.
    /// </summary>
    private void SetMode(SensorMode mode)
    {
        if (monitorWindow == null || !monitorWindow.monitorAvailable) return;
        int planet = monitorWindow.factory.planetId;
        int monitor = monitorWindow.cargoTraffic.monitorPool[monitorWindow.monitorId].entityId;
        plugin.State.SetSensor(planet, monitor, mode, 0);
    }
    private static void SensorColor(Image image, bool selected)
    { image.color = selected ? new Color(.51f, .56f, .56f, 1) : new Color(.31f, .31f, .30f, 1); }

    /// <summary>
    /// Anchors and pivots at the parent's top-left, so pos is an offset from that corner and a
    /// negative y moves down.
    /// </summary>
    private static void Place(RectTransform r, Vector2 pos, Vector2 size)
    { r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = pos; r.sizeDelta = size; }
    /// <summary>
    /// Centred in its parent; pos offsets from the centre.
    /// </summary>
    private static GameObject Box(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        GameObject go = new(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
        RectTransform r = (RectTransform)go.transform; r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.pivot = new Vector2(.5f, .5f);
        r.sizeDelta = size; r.anchoredPosition = pos; go.GetComponent<Image>().color = new Color(.045f, .09f, .13f, .97f); return go;
    }
    /// <summary>
    /// Registers the label for retranslation. raycastTarget is off so labels never block grid
    /// raycasts or buttons. The font is borrowed from the station window's title.
    /// </summary>
    private Text TextAt(Transform parent, string text, Vector2 pos, Vector2 size, int fontSize)
    {
        GameObject go = new("Dimensional Storage Text", typeof(RectTransform), typeof(Text)); go.transform.SetParent(parent, false);
        Place((RectTransform)go.transform, pos, size); Text t = go.GetComponent<Text>(); t.font = UIRoot.instance.uiGame.stationWindow.titleText.font;
        t.text = UiText.Label(text);
        localizedLabels[t] = text;
        t.fontSize = fontSize; t.color = Color.white; t.alignment = TextAnchor.MiddleLeft; t.raycastTarget = false; return t;
    }
    /// <summary>
    /// Returns the button's Image so callers can tint it as a selection marker. The label text is
    /// localized through TextAt.
    /// </summary>
    private Image ButtonAt(Transform parent, string text, Vector2 pos, Vector2 size, Action action)
    {
        GameObject go = new("Dimensional Storage " + text, typeof(RectTransform), typeof(Image), typeof(Button)); go.transform.SetParent(parent, false);
        Place((RectTransform)go.transform, pos, size); Image image = go.GetComponent<Image>(); image.color = new Color(.34f, .37f, .37f, 1);
        Button button = go.GetComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(() => action()); TextAt(go.transform, text, Vector2.zero, size, 14).alignment = TextAnchor.MiddleCenter; return image;
    }
    /// <summary>
    /// Draws four 2-unit strips: top, left, right and bottom. For a 680 by 530 frame, the right
    /// strip starts at x 678 and the bottom strip at y -528.
    /// </summary>
    private static void Frame(Transform parent, Vector2 size)
    {
        Vector2[] positions = { Vector2.zero, Vector2.zero, new Vector2(size.x - 2, 0), new Vector2(0, -size.y + 2) };
        Vector2[] sizes = { new Vector2(size.x, 2), new Vector2(2, size.y), new Vector2(2, size.y), new Vector2(size.x, 2) };
        for (int i = 0; i < 4; i++)
        {
            GameObject go = new("Dimensional Storage Border", typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, positions[i], sizes[i]); Image image = go.GetComponent<Image>();
            image.color = new Color(.72f, .87f, .88f, 1); image.raycastTarget = false;
        }
    }
}
