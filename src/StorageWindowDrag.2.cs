/*
 * Unity UI handler that lets the player drag a window RectTransform with the left mouse button. It
 * moves the window by the pointer's travel in the parent's local space and keeps it inside the
 * parent's bounds. The window field must be assigned before any drag can start.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace lordaTix;

public sealed class StorageWindowDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler,
    IEndDragHandler
{
    internal RectTransform window;
    Vector2 startMouse, startPosition;
    bool dragging;

    public void OnPointerDown(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) VFInput.UseMouseLeft();
    }

    public void OnBeginDrag(PointerEventData e)
    {
        dragging = false;
        // A drag starts only with the left button, an assigned window and a main player whose hand
        // holds no item.
        if (e.button != PointerEventData.InputButton.Left || window == null || GameMain.mainPlayer is not { inhandItemId: 0 })
            return;
        if (window.parent is not RectTransform parent) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, e.pressEventCamera,
                out startMouse))
            return;
        // OnDrag adds the pointer's travel since this point to startPosition.
        startPosition = window.anchoredPosition;
        dragging = true;
    }

    public void OnDrag(PointerEventData e)
    {
        if (!dragging) return;
        if (window.parent is not RectTransform parent ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, e.pressEventCamera,
                out var current))
            return;
        var p = startPosition + current - startMouse;
        if (parent.rect.width > 0 && parent.rect.height > 0)
        {
            // Limits are half the spare space on each axis; e.g. a parent 1920 wide and a window
            // 600 wide allow x between -660 and 660.
            var xLimit = Mathf.Max(0, (parent.rect.width - window.rect.width) * .5f);
            var yLimit = Mathf.Max(0, (parent.rect.height - window.rect.height) * .5f);
            p.x = Mathf.Clamp(p.x, -xLimit, xLimit);
            p.y = Mathf.Clamp(p.y, -yLimit, yLimit);
        }

        window.anchoredPosition = p;
        VFInput.UseMouseLeft();
    }

    public void OnEndDrag(PointerEventData e)
    {
        // Clearing the flag makes any stray OnDrag call return early.
        dragging = false;
    }
}
