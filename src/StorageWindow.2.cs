/*
 * Builds and runs a custom uGUI storage window that takes the place of the game's player inventory
 * window while PlayerInventoryPatches.Enabled is set, plus a small panel beside the monitor window
 * for choosing a sensor mode. SyncNativeInventory makes the native inventory invisible through a
 * CanvasGroup, shows or hides the custom panel to match it, and keeps the panel layered just above
 * it. Build creates the 14×8 grid the first time the panel is shown. Update handles language
 * changes, right-drag withdrawals through the game's grid-split popup (BeginSplit, then EndSplit),
 * deposits of the held item on left click, hover text and counts. UpdateMonitor builds and places
 * the sensor panel, and its buttons write the chosen mode into plugin.State.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace lordaTix
{
    internal sealed class StorageWindow
    {
        readonly Plugin plugin;
        GameObject panel;
        GameObject monitorPanel;
        RectTransform grid;
        Text statusText;
        Text monitorText;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so no array is allocated on each call; UpdateMonitor
        /// reads index 2, the top-right corner.
        /// </summary>
        readonly Vector3[] monitorCorners = new Vector3[4];
        /// <summary>
        /// 1 selects the item tab and 2 the facility tab; the value is passed to GridLayout.Index
        /// to place items.
        /// </summary>
        int currentType = 1;
        /// <summary>
        /// 112 cells are 14 columns by 8 rows, and amounts, icons and items are indexed together by
        /// cell number row*14+col.
        /// </summary>
        readonly Text[] amounts = new Text[112];
        readonly Image[] icons = new Image[112];
        readonly ItemProto[] items = new ItemProto[112];
        readonly List<RaycastResult> hits = new List<RaycastResult>();
        /// <summary>
        /// Maps each label made by TextAt to its source text, so RefreshLanguage can translate
        /// every label again.
        /// </summary>
        readonly Dictionary<Text, string> localizedLabels = new Dictionary<Text, string>();
        Image itemTab;
        Image facilityTab;
        Image normalSensorButton;
        Image outputSensorButton;
        Image inputSensorButton;
        /// <summary>
        /// splitting and splitItem describe an open withdrawal popup; the suppress flags swallow a
        /// mouse button until it is released.
        /// </summary>
        int splitItem;
        bool splitting;
        bool suppressLeft;
        bool suppressRight;
        UIMonitorWindow monitorWindow;
        /// <summary>
        /// True while statusText holds hover text rather than a timed message from Status.
        /// </summary>
        bool hoverDisplayed;
        bool lastJapanese;
        /// <summary>
        /// Unscaled time until which a Status message stays shown before hover text may replace it.
        /// </summary>
        float messageUntil;

        /// <summary>
        /// State of the native window's CanvasGroup, saved before masking so it can be restored;
        /// ownsNativeGroup marks a group this class added.
        /// </summary>
        CanvasGroup nativeGroup;
        float nativeAlpha;
        bool nativeInteractable;
        bool nativeRaycasts;
        bool ownsNativeGroup;

        internal StorageWindow(Plugin p)
        {
            plugin = p;
        }

        /// <summary>
        /// When mask is true, hides the native window by alpha 0 and turning off interaction and
        /// raycasts, so it stays active but invisible and lets clicks through. When false, removes
        /// a group this class added or restores the saved values.
        /// </summary>
        void MaskNative(UIInventoryWindow native, bool mask)
        {
            if (!mask)
            {
                if (nativeGroup != null)
                {
                    if (ownsNativeGroup) UnityEngine.Object.Destroy(nativeGroup);
                    else { nativeGroup.alpha = nativeAlpha; nativeGroup.interactable = nativeInteractable; nativeGroup.blocksRaycasts = nativeRaycasts; }
                }
                nativeGroup = null;
                return;
            }
            // Masking with no native window does nothing; unmasking above needs no window.
            if (native == null) return;
            // Values are saved only while no group is held, so masking again does not overwrite
            // the originals with zeros.
            if (nativeGroup == null)
            {
                nativeGroup = native.GetComponent<CanvasGroup>();
                ownsNativeGroup = nativeGroup == null;
                if (ownsNativeGroup) nativeGroup = native.gameObject.AddComponent<CanvasGroup>();
                nativeAlpha = nativeGroup.alpha;
                nativeInteractable = nativeGroup.interactable;
                nativeRaycasts = nativeGroup.blocksRaycasts;
            }
            nativeGroup.alpha = 0f;
            nativeGroup.interactable = false;
            nativeGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Masking follows the Enabled flag even while the native window is closed; the custom
        /// panel is shown only while the native window is active.
        /// </summary>
        internal void SyncNativeInventory()
        {
            var native = UIRoot.instance?.uiGame?.inventoryWindow;
            bool enabled = PlayerInventoryPatches.Enabled;
            MaskNative(native, enabled);
            if (!enabled || native == null || !native.active) { HideInventory(); return; }
            ShowInventory();
            AlignNativeLayer(native);
        }

        /// <summary>
        /// Moves the panel under the native window's parent and puts it directly after the native
        /// window, so it draws above it.
        /// </summary>
        void AlignNativeLayer(UIInventoryWindow native)
        {
            if (panel == null || native == null || native.transform.parent == null) return;
            if (panel.transform.parent != native.transform.parent) panel.transform.SetParent(native.transform.parent, false);
            int nativeIndex = native.transform.GetSiblingIndex();
            // If the panel sits before the native window, taking it out shifts the native window
            // down one. Example: panel at 2, native at 5, so nativeIndex becomes 4 and the panel
            // goes to 5, right after it.
            if (panel.transform.GetSiblingIndex() < nativeIndex) nativeIndex--;
            panel.transform.SetSiblingIndex(nativeIndex + 1);
        }

        void ShowInventory()
        {
            // Build returns without a panel when the item picker is missing, so the null check is
            // made again.
            if (panel == null) Build();
            // Items are refreshed only when the panel goes from hidden to shown.
            if (panel == null || panel.activeSelf) return;
            panel.SetActive(true);
            RefreshItems();
        }

        void HideInventory()
        {
            // Closes any open withdrawal popup so it does not stay open over a hidden window.
            CancelSplit();
            if (panel != null) panel.SetActive(false);
        }

        internal void Hide()
        {
            HideInventory();
            if (monitorPanel != null) monitorPanel.SetActive(false);
        }

        internal void Destroy()
        {
            MaskNative(null, false);
            CancelSplit();
            if (panel != null) UnityEngine.Object.Destroy(panel);
            if (monitorPanel != null) UnityEngine.Object.Destroy(monitorPanel);
        }

        void RequestClose()
        {
            // With the patch on, closes through the game's own inventory path; the panel then
            // follows the native window in SyncNativeInventory.
            if (PlayerInventoryPatches.Enabled) UIRoot.instance?.uiGame?.ShutPlayerInventory();
            else HideInventory();
        }

        /// <summary>
        /// Shows a message for two seconds of unscaled time. Clearing hoverDisplayed keeps Update
        /// from erasing it before messageUntil.
        /// </summary>
        void Status(string text)
        {
            statusText.text = text;
            messageUntil = Time.unscaledTime + 2f;
            hoverDisplayed = false;
        }

        void RefreshLanguage()
        {
            bool japanese = Localization.isJAJA;
            // Labels are set again only when the language changes, not on every call.
            if (japanese == lastJapanese) return;
            lastJapanese = japanese;
            foreach (KeyValuePair<Text, string> entry in localizedLabels) if (entry.Key != null) entry.Key.text = UiText.Label(entry.Value);
            // The status line was in the old language, so it is cleared and its timer ended.
            if (statusText != null) statusText.text = "";
            hoverDisplayed = false;
            messageUntil = 0f;
        }

        void CancelSplit()
        {
            // Closes the popup and drops the requested amount; nothing is withdrawn.
            if (splitting && UIRoot.instance?.uiGame != null) UIRoot.instance.uiGame.CloseGridSplit();
            splitting = false; splitItem = 0;
        }

        void Build()
        {
            // The panel is parented next to the item picker; without it nothing is built.
            UIGame ui = UIRoot.instance?.uiGame; if (ui?.itemPicker == null) return;
            panel = Box("Dimensional Storage Inventory", ui.itemPicker.transform.parent, new Vector2(680,530), new Vector2(-280,0));
            RectTransform rt=(RectTransform)panel.transform; panel.GetComponent<Image>().color=new Color(.37f,.36f,.35f,.98f);
            Frame(rt,new Vector2(680,530));
            TextAt(rt,"次元ストレージ",new Vector2(16,-10),new Vector2(400,30),20);
            // The transparent drag strip spans the title bar up to x 570, leaving the close button
            // at x 582 clickable.
            GameObject titleDrag=new GameObject("Title drag area",typeof(RectTransform),typeof(Image),typeof(StorageWindowDrag));
            titleDrag.transform.SetParent(rt,false);Place((RectTransform)titleDrag.transform,Vector2.zero,new Vector2(570,42));
            titleDrag.GetComponent<Image>().color=Color.clear;titleDrag.GetComponent<StorageWindowDrag>().window=rt;
            ButtonAt(rt,"閉じる",new Vector2(582,-10),new Vector2(82,28),delegate{RequestClose();});
            itemTab=ButtonAt(rt,"アイテム",new Vector2(16,-50),new Vector2(105,30),delegate{currentType=1;RefreshItems();});
            facilityTab=ButtonAt(rt,"施設",new Vector2(131,-50),new Vector2(105,30),delegate{currentType=2;RefreshItems();});
            GameObject g=new GameObject("Dimensional Storage Item Grid",typeof(RectTransform),typeof(Image)); g.transform.SetParent(rt,false);
            grid=(RectTransform)g.transform; Place(grid,new Vector2(18,-94),new Vector2(644,368));
            g.GetComponent<Image>().color=new Color(.20f,.20f,.20f,1);
            for(int i=0;i<112;i++)
            {
                // Cells sit on a 46 px pitch with 45 px size. Example: i 20 gives col 6, row 1,
                // placed at (276, -46).
                int col=i%14,row=i/14;
                GameObject cell=new GameObject("Dimensional Storage Cell "+i,typeof(RectTransform),typeof(Image));
                cell.transform.SetParent(grid,false);Place((RectTransform)cell.transform,new Vector2(col*46,-row*46),new Vector2(45,45));
                cell.GetComponent<Image>().color=new Color(.29f,.29f,.28f,1);
                GameObject icon=new GameObject("Icon",typeof(RectTransform),typeof(Image));icon.transform.SetParent(cell.transform,false);
                Place((RectTransform)icon.transform,new Vector2(3,-3),new Vector2(40,40));icons[i]=icon.GetComponent<Image>();icons[i].preserveAspect=true;
                Text t=TextAt(cell.transform,"",new Vector2(1,-26),new Vector2(44,20),12);t.alignment=TextAnchor.MiddleRight;
                // The count label is moved last so it draws over the icon.
                t.color=new Color(.62f,.95f,1,1);t.horizontalOverflow=HorizontalWrapMode.Overflow;t.verticalOverflow=VerticalWrapMode.Overflow;t.enabled=true;t.transform.SetAsLastSibling();
                Shadow shadow=t.gameObject.AddComponent<Shadow>();shadow.effectColor=Color.black;shadow.effectDistance=new Vector2(1,-1);
                amounts[i]=t;
            }
            TextAt(rt,"右ドラッグ：取り出し ／ 持ったアイテムをドロップ：入庫",new Vector2(16,-471),new Vector2(648,23),14);
            statusText=TextAt(rt,"",new Vector2(16,-499),new Vector2(648,23),14);
            // Built hidden; ShowInventory activates it.
            panel.SetActive(false);
        }
        /// <summary>
        /// Colors the active tab, then fills items for the current tab from the whole item database
        /// and updates icons and counts.
        /// </summary>
        void RefreshItems()
        {
            if(itemTab!=null)itemTab.color=currentType==1?new Color(.4f,.44f,.44f,1):new Color(.31f,.31f,.3f,1);
            if(facilityTab!=null)facilityTab.color=currentType==2?new Color(.4f,.44f,.44f,1):new Color(.31f,.31f,.3f,1);
            Array.Clear(items,0,items.Length);
            foreach(ItemProto item in LDB.items.dataArray)
            {
                // A negative index means the item is not on this tab; an item placed later at the
                // same index replaces an earlier one.
                int index=GridLayout.Index(item.GridIndex,currentType);
                if(index>=0)items[index]=item;
            }
            for(int i=0;i<112;i++)
            {
                icons[i].sprite=items[i]?.iconSprite;icons[i].enabled=items[i]!=null;
            }
            RefreshNumbers();
        }
        /// <summary>
        /// Empty cells show nothing, zero stock shows "0", and other counts are formatted by
        /// GridLayout.Amount.
        /// </summary>
        void RefreshNumbers()
        {
            for(int i=0;i<112;i++)if(amounts[i]!=null)
            {
                Text label=amounts[i]; label.enabled=true; label.transform.SetAsLastSibling();
                label.text=items[i]==null?"":plugin.State.inventory.Count(items[i].ID)==0?"0":GridLayout.Amount(plugin.State.inventory.Count(items[i].ID));
            }
        }
        /// <summary>
        /// Returns the cell under the mouse, or -1 when the topmost UI hit is outside the grid or
        /// the point falls outside the 14×8 area.
        /// </summary>
        int MouseCell()
        {
            if(grid==null||EventSystem.current==null)return -1;
            PointerEventData pointer=new PointerEventData(EventSystem.current){position=Input.mousePosition};
            hits.Clear();EventSystem.current.RaycastAll(pointer,hits);
            if(hits.Count==0||!hits[0].gameObject.transform.IsChildOf(grid))return -1;
            Vector2 point;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(grid,Input.mousePosition,UIRoot.instance.overlayCanvas.worldCamera,out point))return -1;
            // The grid pivot is top-left, so local y is negative going down. Example: point (100,
            // -50) gives col 2, row 1, cell 16.
            int col=Mathf.FloorToInt(point.x/46),row=Mathf.FloorToInt((-point.y)/46);
            return col<0||col>=14||row<0||row>=8?-1:row*14+col;
        }
        internal void Update()
        {
            RefreshLanguage();
            if(panel!=null&&panel.activeSelf)
            {
                // The popup was closed from elsewhere; right suppression stops the same press from
                // starting a new split.
                if(splitting&&!UIRoot.instance.uiGame.gridSplit.active){splitting=false;splitItem=0;suppressRight=true;}
                if(splitting&&Input.GetMouseButtonDown(0))
                {
                    // A left click while splitting cancels, and both buttons are suppressed so the
                    // click neither deposits nor reaches the game.
                    CancelSplit();suppressLeft=true;suppressRight=true;
                    Status(UiText.T("取り出しをキャンセルしました","Withdrawal cancelled"));
                }
                // Read before the flags clear, so the frame a button is released still ignores
                // clicks.
                bool eventSuppressed=suppressLeft||suppressRight;
                // VFInput.UseMouseLeft is called each time while suppressed; suppression ends once
                // the button is up.
                if(suppressLeft){VFInput.UseMouseLeft();if(!Input.GetMouseButton(0))suppressLeft=false;}
                if(suppressRight){VFInput.UseMouseRight();if(!Input.GetMouseButton(1))suppressRight=false;}
                // Releasing the right button or pressing Enter confirms the withdrawal.
                if(!eventSuppressed&&splitting&&(Input.GetMouseButtonUp(1)||Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter)))EndSplit();
                int cell=MouseCell();
                if(!eventSuppressed&&!splitting&&cell>=0)
                {
                    if(Input.GetMouseButtonDown(1)&&items[cell]!=null){BeginSplit(items[cell].ID);VFInput.UseMouseRight();}
                    // Both press and release deposit, so a click and a drag that ends over the
                    // grid each drop the held item.
                    if(Input.GetMouseButtonDown(0)||Input.GetMouseButtonUp(0)){Deposit();VFInput.UseMouseLeft();}
                    // Hover text appears only after any timed message has run out.
                    if(!splitting&&items[cell]!=null&&Time.unscaledTime>=messageUntil)
                    {
                        statusText.text=UiText.ItemName(items[cell])+": "+plugin.State.inventory.Count(items[cell].ID).ToString("N0")+UiText.T(" 個","");
                        hoverDisplayed=true;
                    }
                }
                // Off an item, hover text is cleared at once; a timed message is cleared only
                // after it expires.
                if(!splitting&&(cell<0||items[cell]==null)){if(hoverDisplayed||Time.unscaledTime>=messageUntil)statusText.text="";hoverDisplayed=false;}
                RefreshNumbers();
            }
            // The monitor panel is hidden once the native monitor window is gone or closed.
            if(monitorPanel!=null&&(monitorWindow==null||!monitorWindow.active))monitorPanel.SetActive(false);
        }
        /// <summary>
        /// Keeps the held-item icon drawn above the panel and stops it from catching raycasts over
        /// the grid.
        /// </summary>
        internal void RaiseHandOverlay()
        {
            if(panel==null||!panel.activeSelf)return;
            UIHandTip handTip=UIRoot.instance?.uiGame?.handTip;if(handTip==null||handTip.rtrans==null)return;
            Transform handTipTransform = handTip.rtrans;
            Transform panelTransform = panel.transform;
            // Use the first common hierarchy level as a common sibling comparison context.
            for (Transform context = panelTransform.parent; context != null; context = context.parent)
            {
                Transform handSegment = handTipTransform;
                while (handSegment != null && handSegment.parent != context) handSegment = handSegment.parent;
                if (handSegment == null) continue;
                Transform panelSegment = panelTransform;
                while (panelSegment.parent != context) panelSegment = panelSegment.parent;
                // Both sit in one branch at this level, so their order cannot be set here and a
                // higher ancestor is tried.
                if (handSegment == panelSegment) continue;
                // The hand tip's branch is moved last only when it is not already after the
                // panel's branch.
                if (handSegment.GetSiblingIndex() <= panelSegment.GetSiblingIndex()) handSegment.SetAsLastSibling();
                break;
            }
            // Without this, the hand tip would be the topmost hit and MouseCell would return -1.
            handTip.icon.raycastTarget=false;handTip.iconBlack.raycastTarget=false;handTip.iconbg.raycastTarget=false;handTip.tipText.raycastTarget=false;
            // Forces the held-item icon visible while the mouse is over a grid cell.
            if(GameMain.mainPlayer!=null&&GameMain.mainPlayer.inhandItemId>0&&MouseCell()>=0){handTip.icon.enabled=true;handTip.iconBlack.enabled=true;handTip.iconbg.enabled=true;}
        }
        void Deposit()
        {
            // The held item id is read before DepositHand, which may empty the hand.
            if(splitting)return;int item=GameMain.mainPlayer.inhandItemId;int amount=plugin.DepositHand();
            // Sound and message only when something was stored; a missing item name falls back to
            // the numeric id.
            if(amount>0){VFAudio.Create("transfer-item",null,Vector3.zero,true);Status(UiText.T((UiText.ItemName(LDB.items.Select(item))??item.ToString())+" を "+amount.ToString("N0")+" 個入庫しました","Deposited "+amount.ToString("N0")+" "+(UiText.ItemName(LDB.items.Select(item))??item.ToString())));RefreshNumbers();}
        }
        internal void BeginSplit(int item)
        {
            // Opens only when the plugin is ready, no split or popup is open and the hand is
            // empty.
            if(!plugin.Ready||splitting||GameMain.mainPlayer.inhandItemId!=0||UIRoot.instance.uiGame.gridSplit.active)return;
            // Stock is clamped to int.MaxValue for the popup; zero stock opens nothing.
            int amount=(int)Math.Min(int.MaxValue,plugin.State.inventory.Count(item));if(amount<=0)return;
            // The popup is raised to the front, and the split state is set only after it opens.
            UIRoot.instance.uiGame.OpenGridSplit(item,amount,Input.mousePosition);UIRoot.instance.uiGame.gridSplit.transform.SetAsLastSibling();splitItem=item;splitting=true;
        }
        internal void EndSplit()
        {
            // State is cleared before Withdraw, so a failed withdrawal still leaves no split open.
            if(!splitting)return;int requested=UIRoot.instance.uiGame.CloseGridSplit();int item=splitItem;splitting=false;splitItem=0;
            int removed=plugin.Withdraw(item,requested);
            // Withdraw may return less than requested; zero shows the failure message.
            Status(removed>0?UiText.T((UiText.ItemName(LDB.items.Select(item))??item.ToString())+" を "+removed.ToString("N0")+" 個取り出しました","Withdrew "+removed.ToString("N0")+" "+(UiText.ItemName(LDB.items.Select(item))??item.ToString())):UiText.T("取り出せませんでした。在庫とカーソルの状態を確認してください。","Cannot withdraw. Check stock and held items."));
            RefreshNumbers();
        }
        internal void UpdateMonitor(UIMonitorWindow native)
        {
            RefreshLanguage();
            // With no available monitor, the panel is hidden and no state is read.
            if(!native.monitorAvailable){if(monitorPanel!=null)monitorPanel.SetActive(false);return;}
            monitorWindow=native;
            if(monitorPanel==null)
            {
                monitorPanel=Box("Dimensional Storage Monitor",native.transform.parent,new Vector2(260,178),Vector2.zero);
                monitorPanel.GetComponent<Image>().color=new Color(.37f,.36f,.35f,.98f);
                // The top-left pivot lets the panel hang from the native window's top-right
                // corner.
                RectTransform root=(RectTransform)monitorPanel.transform;root.pivot=new Vector2(0,1);Frame(root,new Vector2(260,178));
                monitorText=TextAt(root,"",new Vector2(12,-10),new Vector2(236,28),14);
                monitorText.resizeTextForBestFit=true;monitorText.resizeTextMinSize=10;monitorText.resizeTextMaxSize=14;
                normalSensorButton=ButtonAt(root,"通常",new Vector2(12,-48),new Vector2(236,32),delegate{SetMode(SensorMode.Normal);});
                outputSensorButton=ButtonAt(root,"供給",new Vector2(12,-90),new Vector2(236,32),delegate{SelectSensorOutput();});
                inputSensorButton=ButtonAt(root,"回収",new Vector2(12,-132),new Vector2(236,32),delegate{SetMode(SensorMode.Input);});
            }
            monitorPanel.SetActive(true);
            SensorSetting s=plugin.State.Sensor(native.factory.planetId,native.cargoTraffic.monitorPool[native.monitorId].entityId);
            // Output mode also names the chosen item, or says none is chosen when the name lookup
            // gives null.
            monitorText.text=s.mode==SensorMode.Normal?UiText.Label("通常"):s.mode==SensorMode.Input?UiText.Label("回収"):UiText.Label("供給")+" / "+(UiText.ItemName(LDB.items.Select(s.item))??UiText.T("品目未指定","No item selected"));
            SensorColor(normalSensorButton,s.mode==SensorMode.Normal);SensorColor(outputSensorButton,s.mode==SensorMode.Output);SensorColor(inputSensorButton,s.mode==SensorMode.Input);
            RectTransform nativeRoot=native.monitorWindowRect!=null?native.monitorWindowRect:(RectTransform)native.transform;
            nativeRoot.GetWorldCorners(monitorCorners);
            Transform parent=monitorPanel.transform.parent;
            Vector3 local=parent.InverseTransformPoint(monitorCorners[2]);
            // Placed 10 px to the right of the native window's top-right corner, in the parent's
            // local space.
            monitorPanel.transform.localPosition=new Vector3(local.x+10,local.y,0);
        }
        void SelectSensorOutput()
        {
            if(monitorWindow==null||!monitorWindow.monitorAvailable)return;
            // Planet factory, monitor id and entity are captured now because the picker answers
            // later.
            PlanetFactory factory=monitorWindow.factory;int id=monitorWindow.monitorId;int entity=factory.cargoTraffic.monitorPool[id].entityId;
            // The callback writes only if the pool slot still holds the same monitor and entity,
            // so a monitor removed or reused meanwhile is left alone.
            UIItemPicker.Popup(new Vector2(-350,200),delegate(ItemProto item){if(item==null||id>=factory.cargoTraffic.monitorPool.Length)return;MonitorComponent live=factory.cargoTraffic.monitorPool[id];if(live.id!=id||live.entityId!=entity)return;plugin.State.SetSensor(factory.planetId,entity,SensorMode.Output,item.ID);});
            UIRoot.instance.uiGame.itemPicker.transform.SetAsLastSibling();
        }
        void SetMode(SensorMode mode)
        {
            if(monitorWindow==null||!monitorWindow.monitorAvailable)return;
            int planet=monitorWindow.factory.planetId;int entity=monitorWindow.cargoTraffic.monitorPool[monitorWindow.monitorId].entityId;
            // Normal and Input modes store item 0; only Output carries an item.
            plugin.State.SetSensor(planet,entity,mode,0);
        }
        static void SensorColor(Image image,bool selected){image.color=selected?new Color(.51f,.56f,.56f,1):new Color(.31f,.31f,.3f,1);}
        /// <summary>
        /// Anchors and pivot at top-left, so positive x goes right and negative y goes down.
        /// </summary>
        static void Place(RectTransform r,Vector2 pos,Vector2 size){r.anchorMin=r.anchorMax=new Vector2(0,1);r.pivot=new Vector2(0,1);r.anchoredPosition=pos;r.sizeDelta=size;}
        /// <summary>
        /// Centered anchors and pivot, so pos is an offset from the parent's center.
        /// </summary>
        static GameObject Box(string name,Transform parent,Vector2 size,Vector2 pos)
        {
            GameObject g=new GameObject(name,typeof(RectTransform),typeof(Image));g.transform.SetParent(parent,false);
            RectTransform r=(RectTransform)g.transform;r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.pivot=new Vector2(.5f,.5f);r.sizeDelta=size;r.anchoredPosition=pos;
            g.GetComponent<Image>().color=new Color(.045f,.09f,.13f,.97f);return g;
        }
        Text TextAt(Transform parent,string text,Vector2 pos,Vector2 size,int fontSize)
        {
            GameObject g=new GameObject("Dimensional Storage Text",typeof(RectTransform),typeof(Text));g.transform.SetParent(parent,false);Place((RectTransform)g.transform,pos,size);
            // Each label is registered for RefreshLanguage and ignores raycasts, so it does not
            // block clicks under it.
            Text t=g.GetComponent<Text>();t.font=UIRoot.instance.uiGame.stationWindow.titleText.font;t.text=UiText.Label(text);localizedLabels[t]=text;t.fontSize=fontSize;
            t.color=Color.white;t.alignment=TextAnchor.MiddleLeft;t.raycastTarget=false;return t;
        }
        /// <summary>
        /// Returns the Image so callers can recolor tabs and sensor buttons.
        /// </summary>
        Image ButtonAt(Transform parent,string text,Vector2 pos,Vector2 size,Action action)
        {
            GameObject g=new GameObject("Dimensional Storage "+text,typeof(RectTransform),typeof(Image),typeof(Button));g.transform.SetParent(parent,false);
            Place((RectTransform)g.transform,pos,size);Image img=g.GetComponent<Image>();img.color=new Color(.34f,.37f,.37f,1);
            Button b=g.GetComponent<Button>();b.targetGraphic=img;b.onClick.AddListener(delegate{action();});
            Text t=TextAt(g.transform,text,Vector2.zero,size,14);t.alignment=TextAnchor.MiddleCenter;return img;
        }
        /// <summary>
        /// Draws four 2 px strips: top, left, right and bottom, inset so they stay within size.
        /// </summary>
        static void Frame(Transform parent,Vector2 size)
        {
            Vector2[] pos={Vector2.zero,Vector2.zero,new Vector2(size.x-2,0),new Vector2(0,-size.y+2)};
            Vector2[] dim={new Vector2(size.x,2),new Vector2(2,size.y),new Vector2(2,size.y),new Vector2(size.x,2)};
            for(int i=0;i<4;i++){GameObject g=new GameObject("Dimensional Storage Border",typeof(RectTransform),typeof(Image));g.transform.SetParent(parent,false);
            Place((RectTransform)g.transform,pos[i],dim[i]);Image img=g.GetComponent<Image>();img.color=new Color(.72f,.87f,.88f,1);img.raycastTarget=false;}
        }
    }
}
