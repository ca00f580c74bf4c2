/*
 * Lets the player move the storage window with a left-button drag. OnBeginDrag records the pointer
 * and window position in the parent's local space. OnDrag applies the pointer's offset and keeps
 * the window within the parent, and OnEndDrag stops the drag. Left mouse input is marked as used,
 * so the game does not also act on the click.
 */
using UnityEngine;
using UnityEngine.EventSystems;
namespace lordaTix {
  public sealed class StorageWindowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler {
    internal RectTransform window; private Vector2 startMouse; private Vector2 startPosition; private bool dragging;
    public void OnPointerDown(PointerEventData e) { if(e.button==PointerEventData.InputButton.Left) VFInput.UseMouseLeft(); }
    /// <summary>
    /// No drag starts while the player holds an item, and dragging stays false whenever setup
    /// fails, so OnDrag ignores the gesture.
    /// </summary>
    public void OnBeginDrag(PointerEventData e) { dragging=false; if(e.button!=PointerEventData.InputButton.Left||window==null) return; if(GameMain.mainPlayer==null||GameMain.mainPlayer.inhandItemId!=0) return; RectTransform parent=window.parent as RectTransform; if(parent==null) return; if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,e.position,e.pressEventCamera,out startMouse)) return; startPosition=window.anchoredPosition; dragging=true; }
    public void OnDrag(PointerEventData e) {
      if(!dragging) return; RectTransform parent=window.parent as RectTransform; Vector2 mouse;
      if(parent==null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,e.position,e.pressEventCamera,out mouse)) return;
      Vector2 pos=startPosition+mouse-startMouse;
      // The limits are half the size gap; for example, a parent 1920 wide and a window 600 wide
      // allow x from -660 to 660.
      if(parent.rect.width>0f&&parent.rect.height>0f) { float x=Mathf.Max(0f,(parent.rect.width-window.rect.width)*0.5f), y=Mathf.Max(0f,(parent.rect.height-window.rect.height)*0.5f); pos.x=Mathf.Clamp(pos.x,-x,x); pos.y=Mathf.Clamp(pos.y,-y,y);}
      window.anchoredPosition=pos; VFInput.UseMouseLeft();
    }
    public void OnEndDrag(PointerEventData e) { dragging=false; }
  }
}
