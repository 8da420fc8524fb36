/*
 * While the skin window is open, a screen-wide transparent image on a canvas sorted above every
 * other one takes the mouse clicks, so the game's own menus beneath the window get none.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Exuvia
{
    internal sealed class ClickBlocker
    {
        private GameObject go;

        internal void Show()
        {
            if (go==null)
            {
                go = new GameObject("Exuvia.ClickBlocker");
                Object.DontDestroyOnLoad(go);
                Canvas canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = short.MaxValue;
                go.AddComponent<GraphicRaycaster>();
                Image image = go.AddComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0f);
                image.raycastTarget = true;
            }
            go.SetActive(true);
        }

        internal void Hide()
        {
            if (go!=null) go.SetActive(false);
        }
    }
}
