/*
 * Builds a skin picker by cloning the game's pause screen and turning one of its buttons into a
 * template for six scrolling rows, a Back row, a title, scroll dots, a caption and a preview
 * image. Open picks the context (pause or main menu), builds the copy once, then OpenRoutine hides
 * the game's menu and shows the copy; Back and BackRoutine reverse that. Tick drives wheel
 * scrolling, recovery of lost selection, throttled refresh and the caption, and sends any
 * exception to Recover. All state is static: open and busy gate the row handlers, busyUntil bounds
 * every transition, and offset maps visible rows to menu items. In pause context the game's pause
 * input is held and released a few frames after returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Exuvia
{
    // Экран скинов в стиле игры: копия экрана паузы, в ней строки из кнопки
    // паузы, чтобы шрифт, размер и отступы были игровыми. Под строками —
    // подпись выделенной строки, справа — картинка скина.
    // Прокрутка — колесо мыши и стрелки.
    //
    // Если экран собрать не удалось — открывается обычное окно.
    internal static class SkinScreen
    {
        /// <summary>
        /// Where the screen was opened from; it decides how BackRoutine and Recover bring the game
        /// menu back, and None means no session.
        /// </summary>
        private enum Ctx { None, Pause, Main }

        /// <summary>
        /// Supplies item names, states, captions, previews and actions; set by Init, and Open
        /// refuses while it or host is null.
        /// </summary>
        private static Menu menu;
        /// <summary>
        /// Runs this class's coroutines; the game's own transitions run on the UIManager.
        /// </summary>
        private static MonoBehaviour host;

        // Экран — копия экрана паузы игры, рядом с ним в иерархии.
        private static GameObject root;
        /// <summary>
        /// MenuScreen of the copy, passed to ShowMenu and HideMenu and given the default highlight.
        /// </summary>
        private static MenuScreen screen;

        // Строки экрана — копии кнопки паузы.
        private static readonly List<PauseMenuButton> rows = new List<PauseMenuButton>();
        /// <summary>
        /// Kept parallel to rows: entry i is the largest Text of rows[i] and may be null, which
        /// SetRow tolerates.
        /// </summary>
        private static readonly List<Text> rowLabels = new List<Text>();                 // подпись строки
        /// <summary>
        /// Cache used by SetText to skip unchanged assignments; cleared with the build so a new
        /// copy's labels start empty.
        /// </summary>
        private static readonly Dictionary<Text, string> shown = new Dictionary<Text, string>(); // что на строке сейчас
        private static PauseMenuButton backRow;

        /// <summary>
        /// These four texts are made by MakeText from the template's label; any of them may be null
        /// before a build.
        /// </summary>
        private static Text title;
        private static Text dotsTop;
        private static Text dotsBottom;
        private static Text info;
        /// <summary>
        /// Taken from the template label; SetAlpha derives every text colour from it, so all texts
        /// keep its RGB and only alpha varies.
        /// </summary>
        private static Color baseColor = Color.white;

        /// <summary>
        /// Number of row copies; when there are more items than this, offset scrolls them.
        /// </summary>
        private const int VisibleRows = 6;
        // Высота строки: кнопка выше этого ужимается.
        private const float RowHeight = 66f;
        /// <summary>
        /// Scales apply to the first row's font size in Refresh; with size 40 the title gets 50,
        /// the caption 25 (24.8 rounded) and the dots 28.
        /// </summary>
        private const float TitleScale = 1.25f;    // шапка чуть крупнее строк
        private const float InfoScale = 0.62f;     // подпись мельче строк
        /// <summary>
        /// Also used as the dots' alpha when there is more to scroll to.
        /// </summary>
        private const float DotsScale = 0.7f;

        /// <summary>
        /// Fixed layout sizes for the title, caption and dot texts, enforced through LayoutElement
        /// in MakeText.
        /// </summary>
        private const float InfoWidth = 1000f;
        private const float InfoHeight = 96f;
        private const float DotsHeight = 22f;

        /// <summary>
        /// Multiplied into the base alpha for disabled skins and actions that cannot run now.
        /// </summary>
        private const float OffAlpha = 0.45f;
        /// <summary>
        /// Rich-text colour for the "on" mark; BadColor below marks skins that failed to install.
        /// </summary>
        private const string OnColor = "#A9F2B4";

        // Сколько строк сейчас включено.
        private static int activeRows = -1;
        // Метка «вкл» мельче имени.
        private const float MarkScale = 0.72f;

        /// <summary>
        /// Index of the item in the first row; Refresh and Scroll keep it within 0..total-limit.
        /// </summary>
        private static int offset;
        /// <summary>
        /// Next time Refresh may run from TickInner; it throttles refreshes to one per 0.2 seconds.
        /// </summary>
        private static float nextRefresh;

        /// <summary>
        /// Set only once the screen is fully shown; row handlers and Back act only while it is true
        /// and busy is false.
        /// </summary>
        private static bool open;
        /// <summary>
        /// True during an open or back transition; a transition outliving busyUntil makes TickInner
        /// call Recover.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Set after a failed build; nothing in this class clears it, so Open keeps returning false
        /// and the plain window is used.
        /// </summary>
        private static bool broken;
        /// <summary>
        /// Makes the layout dump in OpenRoutine happen once per session.
        /// </summary>
        private static bool dumped;
        private static float busyUntil;

        /// <summary>
        /// Selectable highlighted again after Back; copied before being cleared in BackRoutine.
        /// </summary>
        private static Selectable returnTo;
        private static Ctx ctx = Ctx.None;
        /// <summary>
        /// Main-menu state at opening; in main context any change closes the screen at once.
        /// </summary>
        private static GlobalEnums.MainMenuState stateAtOpen;

        /// <summary>
        /// Time the selection was first seen outside the screen; 0 means it is not being tracked.
        /// </summary>
        private static float lostSince;
        /// <summary>
        /// Last status text seen from menu and the time until which it outranks item captions.
        /// </summary>
        private static string lastStatus = "";
        private static float statusUntil;
        /// <summary>
        /// -2 matches no value UpdateInfo computes (-1 for none, -3 for Back, else an item index),
        /// so the first call always counts as a change.
        /// </summary>
        private static int lastItem = -2;
        /// <summary>
        /// Longer captions are cut to 132 characters plus "...".
        /// </summary>
        private const int InfoChars = 135;
        private const string BadColor = "#FF9C85";
        private const float StatusSeconds = 8f;

        /// <summary>
        /// Last row that held the selection; TickInner returns the selection to it when it is still
        /// active.
        /// </summary>
        private static Selectable lastRow;            // строка, на которой недавно было выделение

        /// <summary>
        /// Placed at the centre of the copy, shifted 640 units right and 30 up; PreviewSize bounds
        /// its larger side.
        /// </summary>
        private static RawImage preview;              // картинка выделенного скина
        private const float PreviewSize = 300f;
        private const float PreviewX = 640f;
        private const float PreviewY = 30f;

        // Тип кнопки, которого у игры нет: копия кнопки паузы сама ничего не делает.
        private const int NoPauseAction = 99;

        /// <summary>
        /// Input handler whose pause this class blocked; non-null only between HoldPause and
        /// ReleasePause.
        /// </summary>
        private static InputHandler pauseHeld;        // мы на время экрана заперли паузу игры
        /// <summary>
        /// -1 means no pending release; otherwise TickInner releases the pause on or after this
        /// frame.
        /// </summary>
        private static int releaseAtFrame = -1;       // кадр, когда отпустить паузу

        /// <summary>
        /// Limit for a transition; BackRoutine's main-menu wait of up to 4 seconds plus a few
        /// frames fits inside it.
        /// </summary>
        private const float BusyLimit = 6f;           // столько экран ждёт перехода; после — вернуть меню игры
        /// <summary>
        /// Counts transitions as open, so callers treat the screen as on screen while it animates.
        /// </summary>
        internal static bool IsOpen { get { return open || busy; } }

        /// <summary>
        /// Must run before Open; without it Open always returns false.
        /// </summary>
        internal static void Init(Menu logic, MonoBehaviour coroutineHost)
        {
            menu = logic;
            host = coroutineHost;
        }

        // Из кнопки скинов. Если ни пауза, ни главное меню не на виду или
        // идёт переход — false, и открывается обычное окно.
        internal static bool Open(Selectable from)
        {
            // A true result means the screen took over; false tells the caller to open the plain
            // window.
            if (broken || menu == null || host == null) return false;
            // Already open or in transition: true so the caller does not also open the plain
            // window.
            if (open || busy) return true;

            // MenuHook.Ui gives the game's UIManager; null makes Open fall back.
            UIManager ui = MenuHook.Ui();
            if (ui == null) return false;

            Ctx now = Ctx.None;
            // Pause is checked first, so if both screens are active the pause context wins.
            if (ui.pauseMenuScreen != null && ui.pauseMenuScreen.gameObject.activeInHierarchy) now = Ctx.Pause;
            else if (ui.mainMenuScreen != null && ui.mainMenuScreen.gameObject.activeInHierarchy) now = Ctx.Main;
            // Refused during the game's own fades so two transitions never overlap.
            if (now == Ctx.None || ui.IsFadingMenu) return false;

            try
            {
                // Built only when root is gone; Unity's null check is also true for a destroyed
                // copy, and ClearBuilt first drops handlers and lists left from it.
                if (root == null) { ClearBuilt(); Build(ui); }
            }
            catch (Exception e)
            {
                // A failed build destroys whatever exists, disables this screen for the session
                // and lets the caller open the plain window.
                Plugin.Log.LogWarning("Exuvia: экран скинов в стиле игры собрать не удалось (" + e.Message + ") — будет обычное окно.");
                Forget(true);
                broken = true;
                return false;
            }

            // Context and return target are recorded before the coroutine starts, since
            // OpenRoutine and BackRoutine read them.
            ctx = now;
            returnTo = from;
            stateAtOpen = ui.menuState;
            // busy with a deadline blocks input handlers until OpenRoutine finishes and lets
            // TickInner recover if it never does.
            busy = true;
            busyUntil = Time.unscaledTime + BusyLimit;

            host.StartCoroutine(OpenRoutine(ui));
            return true;
        }

        // Копия экрана паузы собирается под выключенным временным родителем,
        // чтобы её компоненты не ожили раньше времени.
        private static void Build(UIManager ui)
        {
            // Build throws on any missing part; Open turns that into the fallback.
            MenuScreen pause = ui.pauseMenuScreen;
            if (pause == null) throw new Exception("нет экрана паузы");

            // The holder is inactive, so the clone made under it stays inactive and its components
            // do not wake while it is changed; it shares the pause screen's parent so the copy
            // lands in the same canvas.
            GameObject holder = new GameObject("Exuvia.Holder");
            holder.SetActive(false);
            holder.transform.SetParent(pause.transform.parent, false);

            GameObject copy = null;
            try
            {
                // The copy is also set inactive itself so it stays hidden after leaving the
                // holder, and is moved to sit right after the pause screen.
                copy = UnityEngine.Object.Instantiate(pause.gameObject, holder.transform);
                copy.name = "Exuvia Skins Screen";
                copy.SetActive(false);
                Assemble(copy);
                copy.transform.SetParent(pause.transform.parent, false);
                copy.transform.SetSiblingIndex(pause.transform.GetSiblingIndex() + 1);
            }
            catch (Exception)
            {
                // On failure the half-built copy is destroyed and the lists cleared before the
                // exception goes on to Open.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                ClearBuilt();
                throw;
            }
            finally
            {
                // Runs on both paths; on success the copy has already left the holder, so only the
                // empty holder is destroyed.
                UnityEngine.Object.Destroy(holder);
            }

            // root is set only after success, so a failed build leaves it null.
            root = copy;
            Plugin.Log.LogInfo("Exuvia: экран скинов в стиле игры собран (строк на экране: " + rows.Count + ").");
        }

        // Из кнопок паузы берётся шаблон строки (лучше всего «Настройки»),
        // с него снимается всё игровое, и по нему делаются строки, «Назад»,
        // шапка, точки прокрутки и подпись. Старые кнопки удаляются.
        private static void Assemble(GameObject copy)
        {
            // The copy must keep its MenuScreen, since ShowMenu and HideMenu work on it.
            screen = copy.GetComponent<MenuScreen>();
            if (screen == null) throw new Exception("у экрана паузы нет MenuScreen");

            // Removed immediately rather than at frame end, so the steps below already see the
            // copy without them.
            foreach (MenuButtonList list in copy.GetComponentsInChildren<MenuButtonList>(true))
                UnityEngine.Object.DestroyImmediate(list);

            // Hidden and not interactive until ShowMenu presents it.
            CanvasGroup cg = copy.GetComponent<CanvasGroup>();
            if (cg != null) { cg.alpha = 0f; cg.interactable = false; }

            PauseMenuButton[] buttons = copy.GetComponentsInChildren<PauseMenuButton>(true);
            if (buttons.Length == 0) throw new Exception("в экране паузы нет кнопок");

            // Template choice: the button named OptionsButton, else the first with no
            // MenuButtonListCondition, else the first button.
            PauseMenuButton sample = null;
            foreach (PauseMenuButton b in buttons)
                if (sample == null && b.name == "OptionsButton") sample = b;
            foreach (PauseMenuButton b in buttons)
                if (sample == null && b.GetComponentInChildren<MenuButtonListCondition>(true) == null) sample = b;
            if (sample == null) sample = buttons[0];

            // Rows are instantiated into the template's parent, which must be a layout group so
            // they stack.
            Transform layout = sample.transform.parent;
            if (layout == null || layout.GetComponent<LayoutGroup>() == null)
                throw new Exception("кнопки паузы лежат не в раскладке");

            // If the layout sits inside another layout group (and is not the copy root), the title
            // and caption go into that outer one, outside the row list.
            Transform outer = layout != copy.transform && layout.parent != null && layout.parent.GetComponent<LayoutGroup>() != null
                ? layout.parent : layout;

            GameObject template = sample.gameObject;
            // Stripped only from the template, so every copy made from it below carries none of
            // these components.
            foreach (AutoLocalizeTextUI loc in template.GetComponentsInChildren<AutoLocalizeTextUI>(true))
                UnityEngine.Object.DestroyImmediate(loc);
            foreach (MenuButtonListCondition cond in template.GetComponentsInChildren<MenuButtonListCondition>(true))
                UnityEngine.Object.DestroyImmediate(cond);
            // Submit, click and Cancel entries are removed, and null ones with them; other trigger
            // entries stay, and row actions come from MenuHook.Register instead.
            foreach (EventTrigger trigger in template.GetComponentsInChildren<EventTrigger>(true))
            {
                if (trigger.triggers != null)
                    trigger.triggers.RemoveAll(entry => entry == null
                        || entry.eventID == EventTriggerType.Submit
                        || entry.eventID == EventTriggerType.PointerClick
                        || entry.eventID == EventTriggerType.Cancel);
            }
            // The cast gives a value with no named member, so the copy's own button type triggers
            // no game action.
            sample.pauseButtonType = (PauseMenuButton.PauseButtonType)NoPauseAction;
            sample.interactable = true;
            template.SetActive(true);

            // The label's colour becomes baseColor and its rich text is turned on, so every copy
            // can show the coloured marks.
            Text label = Biggest(template);
            if (label == null) throw new Exception("у кнопки паузы нет подписи");
            baseColor = label.color;
            label.supportRichText = true;

            for (int i = 0; i < VisibleRows; i++)
            {
                GameObject rowObj = UnityEngine.Object.Instantiate(template, layout);
                rowObj.name = "Exuvia Skin Row " + i;
                RectTransform rt = rowObj.transform as RectTransform;
                // Rows taller than RowHeight are shrunk to it; shorter ones keep their height.
                if (rt != null && rt.sizeDelta.y > RowHeight) rt.sizeDelta = new Vector2(rt.sizeDelta.x, RowHeight);

                PauseMenuButton button = rowObj.GetComponent<PauseMenuButton>();
                // A fresh variable per pass gives each lambda its own index; capturing the for
                // variable would leave every row seeing its final value, 6.
                int row = i;
                MenuHook.Register(button, new MenuHook.RowActions
                {
                    Submit = () => Submit(row),
                    Cancel = () => Back(true),
                    Move = dir => Move(row, dir)
                });
                rows.Add(button);
                // May add null when a copy has no Text; SetRow skips it.
                rowLabels.Add(Biggest(rowObj));
            }

            // Back uses the same template; Cancel plays the cancel sound while Submit does not,
            // and it deselects on submit.
            GameObject backObj = UnityEngine.Object.Instantiate(template, layout);
            backObj.name = "Exuvia Back";
            backRow = backObj.GetComponent<PauseMenuButton>();
            MenuHook.Register(backRow, new MenuHook.RowActions
            {
                Submit = () => Back(false),
                Cancel = () => Back(true),
                Move = dir => MoveFromBack(dir),
                DeselectOnSubmit = true
            });
            SetText(Biggest(backObj), L.T("Назад", "Back"));

            // The title goes into the outer container, the dots into the row layout next to the
            // rows, and the caption into the outer one.
            title = MakeText(label, outer, "Exuvia Title", InfoWidth, 90f, false);
            SetText(title, MenuHook.Label());
            dotsTop = MakeText(label, layout, "Exuvia More Above", InfoWidth, DotsHeight, false);
            dotsBottom = MakeText(label, layout, "Exuvia More Below", InfoWidth, DotsHeight, false);
            SetText(dotsTop, "·  ·  ·");
            SetText(dotsBottom, "·  ·  ·");
            info = MakeText(label, outer, "Exuvia Info", InfoWidth, InfoHeight, true);
            // The preview hangs from the copy root, outside both layouts.
            preview = MakePreview(copy.transform);

            // Includes the template itself; all copies and text samples were made above, so they
            // are unaffected.
            foreach (PauseMenuButton b in buttons)
                UnityEngine.Object.DestroyImmediate(b.gameObject);

            // Caption at 80 percent of base alpha.
            SetAlpha(info, 0.8f);

            // Final order: title, top dots, rows, bottom dots, Back, caption; when the title
            // shares the row layout, the list starts at index 1.
            title.transform.SetAsFirstSibling();
            int first = outer == layout ? 1 : 0;
            dotsTop.transform.SetSiblingIndex(first);
            // With one container and six rows: dots at 1, rows at 2 to 7, dots at 8, Back at 9,
            // caption last.
            for (int i = 0; i < rows.Count; i++) rows[i].transform.SetSiblingIndex(first + 1 + i);
            dotsBottom.transform.SetSiblingIndex(first + 1 + rows.Count);
            backObj.transform.SetSiblingIndex(first + 2 + rows.Count);
            info.transform.SetAsLastSibling();
        }

        // Картинка скина вне раскладки, правее строк; до выбора скина скрыта.
        private static RawImage MakePreview(Transform parent)
        {
            // Built by hand rather than copied, anchored to the parent's centre and sized
            // PreviewSize square until a texture rescales it.
            GameObject obj = new GameObject("Exuvia Preview", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            obj.layer = parent.gameObject.layer;
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            Vector2 center = new Vector2(0.5f, 0.5f);
            rt.anchorMin = center;
            rt.anchorMax = center;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(PreviewX, PreviewY);
            rt.sizeDelta = new Vector2(PreviewSize, PreviewSize);
            // Ignored by any layout group on the parent, so its position stays as set here.
            obj.AddComponent<LayoutElement>().ignoreLayout = true;

            RawImage image = obj.GetComponent<RawImage>();
            // Does not catch clicks and starts hidden; UpdatePreview turns it on.
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        // Самая крупная подпись внутри объекта — подпись кнопки.
        private static Text Biggest(GameObject obj)
        {
            // Searches inactive children too; on equal sizes the first found wins; null if there
            // is no Text.
            Text best = null;
            foreach (Text t in obj.GetComponentsInChildren<Text>(true))
                if (best == null || t.fontSize > best.fontSize) best = t;
            return best;
        }

        // Текст по образцу подписи кнопки, с фиксированным размером в раскладке.
        private static Text MakeText(Text sample, Transform parent, string name, float width, float height, bool wrap)
        {
            // Clones the label object, then drops its children and the fitting and scaling
            // components, so the fixed sizes set below hold.
            GameObject obj = UnityEngine.Object.Instantiate(sample.gameObject, parent);
            obj.name = name;

            for (int i = obj.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(obj.transform.GetChild(i).gameObject);
            foreach (ContentSizeFitter fitter in obj.GetComponents<ContentSizeFitter>())
                UnityEngine.Object.DestroyImmediate(fitter);
            foreach (ChangeTextFontScaleOnHandHeld scale in obj.GetComponents<ChangeTextFontScaleOnHandHeld>())
                UnityEngine.Object.DestroyImmediate(scale);
            if (wrap)
            {
                // Vertical alignment fixing is kept only on single-line texts; SetText calls
                // AlignAuto on it after each change.
                foreach (FixVerticalAlign fix in obj.GetComponents<FixVerticalAlign>())
                    UnityEngine.Object.DestroyImmediate(fix);
            }

            Text text = obj.GetComponent<Text>();
            text.text = "";
            text.raycastTarget = false;
            text.supportRichText = true;
            text.resizeTextForBestFit = false;
            // Wrapped texts are top-centred and wrap across the width; single-line texts are
            // centred and may overflow sideways.
            text.alignment = wrap ? TextAnchor.UpperCenter : TextAnchor.MiddleCenter;
            text.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            if (wrap) text.lineSpacing = 1f;

            // Centred anchors and pivot with a fixed size; the LayoutElement gives the same height
            // as both minimum and preferred with no flex, so a layout group cannot stretch it.
            RectTransform rt = (RectTransform)obj.transform;
            Vector2 center = new Vector2(0.5f, 0.5f);
            rt.pivot = center;
            rt.anchorMin = center;
            rt.anchorMax = center;
            rt.sizeDelta = new Vector2(width, height);

            LayoutElement le = obj.GetComponent<LayoutElement>();
            if (le == null) le = obj.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.preferredWidth = width;
            le.flexibleHeight = 0f;
            le.flexibleWidth = 0f;

            obj.SetActive(true);
            return text;
        }

        /// <summary>
        /// Runs with busy set; each pause in it rechecks root, since the copy can be destroyed
        /// while the game animates.
        /// </summary>
        private static IEnumerator OpenRoutine(UIManager ui)
        {
            menu.Prepare();
            offset = 0;
            // Fresh session: scroll to top, caption treats nothing as selected yet, and any
            // pending menu status is shown for StatusSeconds at once.
            lastItem = -2;                                   // строка ещё не бывала под курсором
            lastStatus = menu.Status;
            statusUntil = lastStatus.Length > 0 ? Time.unscaledTime + StatusSeconds : 0f;   // сообщение меню показать сразу
            Refresh(true);

            // In pause context the game's pause input is held before the pause screen hides, so
            // the pause button cannot act during the swap.
            if (ctx == Ctx.Pause) { HoldPause(); yield return ui.StartCoroutine(ui.HideMenu(ui.pauseMenuScreen, true)); }
            else
            {
                // In main context the logo and subtitle fade out along with the main menu canvas.
                FadeTitle(ui, false);
                yield return ui.StartCoroutine(ui.FadeOutCanvasGroup(ui.mainMenuScreen, true, false));
            }

            if (root == null) { Forget(false); yield break; }   // экран мог пропасть, пока всё пряталось

            // Navigation and default highlight are set before ShowMenu so it can highlight the
            // first row.
            SetNavigation();
            screen.defaultHighlight = FirstRow();

            yield return ui.StartCoroutine(ui.ShowMenu(screen));

            if (root == null) { Forget(false); yield break; }

            // Navigation and rows are applied again once the screen is fully shown.
            SetNavigation();
            Refresh(true);

            // Only now do the row handlers and Back start acting.
            open = true;
            busy = false;
            lostSince = 0f;

            Highlight(FirstRow());

            // Устройство экрана — в лог один раз, кадром позже.
            if (!dumped)
            {
                // The dump waits one frame so the layout has settled.
                dumped = true;
                yield return null;
                if (root != null) MenuHook.Dump("устройство экрана скинов", root.transform, null);
            }
        }

        private static void Back(bool cancelSound)
        {
            // Ignored while closed or in transition, so repeated Cancel presses start only one
            // BackRoutine.
            if (!open || busy) return;
            UIManager ui = MenuHook.Ui();
            // Without the UI or the copy there is nothing to animate, so the state is dropped at
            // once.
            if (ui == null || root == null) { Forget(false); return; }

            if (cancelSound && ui.uiAudioPlayer != null) ui.uiAudioPlayer.PlayCancel();

            // Same busy-with-deadline pattern as Open; BackRoutine clears busy at its end.
            open = false;
            busy = true;
            busyUntil = Time.unscaledTime + BusyLimit;
            host.StartCoroutine(BackRoutine(ui));
        }

        private static IEnumerator BackRoutine(UIManager ui)
        {
            yield return ui.StartCoroutine(ui.HideMenu(screen, true));

            // Copied first because returnTo is cleared before this routine ends.
            Selectable back = returnTo;
            if (ctx == Ctx.Pause)
            {
                // The pause screen comes back first, then the original button is highlighted and
                // the held pause is released a few frames later.
                yield return ui.StartCoroutine(ui.ShowMenu(ui.pauseMenuScreen));
                Highlight(back);
                ReleasePauseSoon();   // паузу отпустить через несколько кадров
            }
            else
            {
                // Waits up to 4 seconds for the main menu to be interactable and almost opaque,
                // then 3 more frames before highlighting.
                ui.UIGoToMainMenu();
                float until = Time.unscaledTime + 4f;
                while (Time.unscaledTime < until && ui != null && ui.mainMenuScreen != null
                       && !(ui.mainMenuScreen.interactable && ui.mainMenuScreen.alpha > 0.99f))
                    yield return null;
                for (int i = 0; i < 3; i++) yield return null;   // ещё несколько кадров, пока меню оживёт
                Highlight(back);
            }

            // Ends the session; busy stays set until here, so TickInner's deadline covers the
            // whole return.
            returnTo = null;
            ctx = Ctx.None;
            busy = false;
        }

        // Уйти без анимации: спрятать копию, при destroy — уничтожить, отпустить паузу.
        private static void Forget(bool destroy)
        {
            // The copy is hidden and made inert through its CanvasGroup as well as deactivated;
            // errors here are ignored so the state below is always reset.
            try
            {
                if (root != null)
                {
                    CanvasGroup cg = root.GetComponent<CanvasGroup>();
                    if (cg != null) { cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false; }
                    root.SetActive(false);
                    if (destroy) UnityEngine.Object.Destroy(root);
                }
            }
            catch (Exception) { }

            // Built data is dropped only when the copy is destroyed or already gone; otherwise it
            // is kept hidden for the next Open.
            if (destroy || root == null) ClearBuilt();

            open = false;
            busy = false;
            ctx = Ctx.None;
            returnTo = null;
            // Also cancels any pending delayed release.
            ReleasePause();
        }

        // Снять наши обработчики с кнопок и забыть собранное.
        private static void ClearBuilt()
        {
            // Handlers are removed before the lists are cleared, since the lists are the only
            // record of which buttons are registered.
            foreach (PauseMenuButton b in rows) MenuHook.Unregister(b);
            // The object cast compares the reference itself, so a destroyed Back button is still
            // unregistered.
            if ((object)backRow != null) MenuHook.Unregister(backRow);
            rows.Clear();
            rowLabels.Clear();
            shown.Clear();
            backRow = null;
            info = null;
            dotsBottom = null;
            dotsTop = null;
            title = null;
            preview = null;
            root = null;
            screen = null;
            // -1 never equals a row count, so the next Refresh reapplies row activity and
            // navigation.
            activeRows = -1;
        }

        // Экран скинов стал негодным посреди работы — вернуться в обычное меню игры.
        private static void Recover(string why)
        {
            // Used when the screen fails mid-session; it drops the screen without animation and
            // tries to bring back the game menu that was left.
            Plugin.Log.LogWarning("Exuvia: экран скинов: " + why + " — возвращаю меню игры.");

            // Saved because Forget resets ctx.
            Ctx was = ctx;
            Forget(false);
            try
            {
                UIManager ui = MenuHook.Ui();
                if (ui == null) return;

                GameManager gm = GameManager.SilentInstance;
                // The pause screen is shown again only if the game is still paused and that screen
                // is not already active.
                if (was == Ctx.Pause && gm != null && gm.isPaused && ui.pauseMenuScreen != null
                    && !ui.pauseMenuScreen.gameObject.activeInHierarchy)
                {
                    ui.StartCoroutine(ui.ShowMenu(ui.pauseMenuScreen));
                }
                else if (was == Ctx.Main && ui.mainMenuScreen != null
                         && !ui.mainMenuScreen.gameObject.activeInHierarchy)
                {
                    ui.UIGoToMainMenu();
                }

                // UI input is restarted after both branches so the restored menu responds to the
                // player.
                if (gm != null && gm.inputHandler != null) gm.inputHandler.StartUIInput();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Exuvia: меню игры вернуть не удалось: " + e.Message);
            }
        }

        // Каждый кадр; ошибка возвращает меню игры.
        internal static void Tick()
        {
            // Any exception from a frame's work closes the screen and returns the game menu.
            try { TickInner(); }
            catch (Exception e) { Recover("ошибка (" + e.Message + ")"); }
        }

        private static void TickInner()
        {
            // Delayed pause release is checked first and runs whatever the screen state.
            if (releaseAtFrame >= 0 && Time.frameCount >= releaseAtFrame) ReleasePause();

            if (busy)
            {
                // A transition past its deadline is abandoned; otherwise the rows keep refreshing
                // while the copy is visible.
                if (Time.unscaledTime > busyUntil) { Recover("переход между меню завис"); return; }
                if (root != null && root.activeInHierarchy && Time.unscaledTime >= nextRefresh) Refresh(false);   // список пересчитывается и во время перехода
                return;
            }

            if (!open) return;

            UIManager ui = MenuHook.Ui();
            // The screen closes without animation when the UI or copy is gone, the game leaves
            // pause in pause context, or the main-menu state changes in main context.
            if (ui == null || root == null) { Forget(false); return; }
            if (ctx == Ctx.Pause)
            {
                GameManager gm = GameManager.SilentInstance;
                if (gm == null || !gm.isPaused) { Forget(false); return; }
            }
            else if (ui.menuState != stateAtOpen) { Forget(false); return; }

            // Колесо мыши листает список.
            float wheel = Input.mouseScrollDelta.y;
            // Wheel up scrolls toward the first item, wheel down toward the last, one row per
            // frame with movement beyond 0.01.
            if (wheel > 0.01f) Scroll(-1, false);
            else if (wheel < -0.01f) Scroll(1, false);

            EventSystem es = EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            // Whether the selected object belongs to the copy decides between Escape handling and
            // selection recovery.
            bool inside = sel != null && sel.transform.IsChildOf(root.transform);

            if (!inside)
            {
                // Escape is read directly only when the selection is outside; inside, Cancel
                // reaches the rows through their handlers.
                if (Input.GetKeyDown(KeyCode.Escape)) { Back(true); return; }

                // Выделение ушло с экрана — через 0.4 с вернуть его на строку.
                if (lostSince <= 0f) lostSince = Time.unscaledTime;
                else if (Time.unscaledTime - lostSince > 0.4f && !ui.IsFadingMenu)
                {
                    // After 0.4 seconds outside and no game fade, the selection returns to the
                    // last row if still active, else to the first row.
                    lostSince = 0f;
                    Highlight(lastRow != null && lastRow.gameObject.activeInHierarchy ? lastRow : FirstRow());
                }
            }
            else
            {
                // Any selectable under the copy, Back included, becomes the return target for lost
                // selection.
                lostSince = 0f;
                Selectable own = sel.GetComponent<Selectable>();
                if (own != null) lastRow = own;
            }

            // Refresh is throttled; the caption is updated every frame.
            if (Time.unscaledTime >= nextRefresh) Refresh(false);
            UpdateInfo(sel);
        }

        // Строки: скины, «Выключить все», в конце «Сделать заготовку»;
        // без скинов — только заготовка.
        private static int Total() { return DumpRow() + 1; }
        /// <summary>
        /// With n skins, items 0 to n-1 are skins, n is "Disable all" and n+1 is the template row,
        /// so Total is n+2; with none, the template is item 0 and Total is 1.
        /// </summary>
        private static int DumpRow() { int n = menu.ItemCount; return n > 0 ? n + 1 : 0; }

        private static void Refresh(bool force)
        {
            // The next time is set before the root check, so even an empty call counts toward the
            // throttle.
            nextRefresh = Time.unscaledTime + 0.2f;
            if (root == null) return;

            int total = Total();
            int limit = Math.Min(total, rows.Count);
            // Offset is clamped whenever the item count changes; with 10 items and 6 rows it stays
            // within 0..4.
            offset = Mathf.Clamp(offset, 0, Math.Max(0, total - limit));

            // Row activity and navigation change only when the visible count changes or on force.
            if (limit != activeRows || force)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    bool want = i < limit;
                    if (rows[i].gameObject.activeSelf != want) rows[i].gameObject.SetActive(want);
                }
                activeRows = limit;
                SetNavigation();
            }

            // The first row's font size drives the mark size and the sizes of the other texts; 0
            // when that label is missing.
            int rowSize = rowLabels.Count > 0 && rowLabels[0] != null ? rowLabels[0].fontSize : 0;
            for (int i = 0; i < limit; i++) SetRow(rowLabels[i], offset + i, rowSize);

            // Dots show only when items lie above or below the visible range; alpha 0 hides them.
            SetAlpha(dotsTop, offset > 0 ? DotsScale : 0f);
            SetAlpha(dotsBottom, offset + limit < total ? DotsScale : 0f);

            // Sizes are applied only when a row font size is known.
            if (rowSize > 0)
            {
                SetFont(title, rowSize * TitleScale);
                SetFont(info, rowSize * InfoScale);
                SetFont(dotsTop, rowSize * DotsScale);
                SetFont(dotsBottom, rowSize * DotsScale);
            }
        }

        private static void SetRow(Text label, int item, int fontSize)
        {
            if (label == null) return;
            // Mark size is 72 percent of the row font, at least 10; with font 40 it is 29.
            int sz = Mathf.Max(10, Mathf.RoundToInt(fontSize * MarkScale));
            string s;
            float a = 1f;
            // Skins show their name plus a red "not installed" mark at 80 percent alpha, a green
            // "on" mark, or just the name dimmed.
            if (item < menu.ItemCount)
            {
                string name = Clean(menu.ItemName(item));
                if (menu.ItemFailed(item))
                {
                    s = name + "  <size=" + sz + "><color=" + BadColor + ">" + L.T("не установлено", "not installed") + "</color></size>";
                    a = 0.8f;
                }
                else if (menu.ItemEnabled(item))
                    s = name + "  <size=" + sz + "><color=" + OnColor + ">" + L.T("вкл", "on") + "</color></size>";
                else
                {
                    s = name;
                    a = OffAlpha;
                }
            }
            else if (item == DumpRow())
            {
                // The template row shows progress and dims while SkinDump is working.
                s = SkinDump.Busy ? L.T("Делаю заготовку скина…", "Making a skin template…") : L.T("Сделать заготовку скина", "Make a skin template");
                a = SkinDump.Busy ? OffAlpha : 1f;
            }
            else
            {
                // Only item n remains here; it is dimmed when no skin is enabled.
                s = L.T("Выключить все", "Disable all");
                a = menu.AnyEnabled ? 1f : OffAlpha;
            }
            SetText(label, s);
            SetAlpha(label, a);
        }

        // В имени скина не должно быть того, что глотает теги или рвёт вёрстку.
        private static string Clean(string name)
        {
            // Angle brackets become parentheses so names cannot open rich-text tags; names over 38
            // characters become 36 plus "...", so a 40-character name shows as 39.
            if (name == null) return "";
            name = name.Replace('<', '(').Replace('>', ')').Replace('_', ' ');
            if (name.Length > 38) name = name.Substring(0, 36) + "...";
            return name;
        }

        // Текст ставится, только если изменился.
        private static void SetText(Text label, string text)
        {
            if (label == null) return;
            string prev;
            // Compared with the cached value, not label.text, so a change made elsewhere is not
            // seen here.
            if (shown.TryGetValue(label, out prev) && prev == text) return;
            shown[label] = text;
            label.text = text;

            FixVerticalAlign fix = label.GetComponent<FixVerticalAlign>();
            if (fix != null) fix.AlignAuto();
        }

        private static void SetAlpha(Text label, float alpha)
        {
            if (label == null) return;
            // Final alpha is base alpha times the factor; the colour is set only if it differs.
            Color c = baseColor;
            c.a = baseColor.a * alpha;
            if (label.color != c) label.color = c;
        }

        private static void SetFont(Text label, float size)
        {
            if (label == null) return;
            // Rounded and at least 8.
            int rounded = Mathf.Max(8, Mathf.RoundToInt(size));
            if (label.fontSize != rounded) label.fontSize = rounded;
        }

        /// <summary>
        /// Returns whether the offset moved; the select sound plays only on a move with sound set.
        /// </summary>
        private static bool Scroll(int delta, bool sound)
        {
            int total = Total();
            int limit = Math.Min(total, rows.Count);
            // Same clamp as Refresh, so scrolling never passes the first or last item.
            int next = Mathf.Clamp(offset + delta, 0, Math.Max(0, total - limit));
            if (next == offset) return false;

            offset = next;
            Refresh(false);
            if (sound)
            {
                UIManager ui = MenuHook.Ui();
                if (ui != null && ui.uiAudioPlayer != null) ui.uiAudioPlayer.PlaySelect();
            }
            return true;
        }

        /// <summary>
        /// First row when any row is active; with none, Back.
        /// </summary>
        private static Selectable FirstRow()
        {
            if (activeRows > 0 && rows.Count > 0) return rows[0];
            return backRow;
        }

        private static void Highlight(Selectable target)
        {
            try
            {
                // Only active, interactable targets are highlighted, and only then does lastRow
                // change; errors are ignored.
                if (target != null && target.gameObject.activeInHierarchy && target.interactable)
                {
                    UIManager.HighlightSelectableNoSound(target);
                    lastRow = target;
                }
            }
            catch (Exception) { }
        }

        // Навигация кольцом по включённым строкам и кнопке «Назад».
        private static void SetNavigation()
        {
            // Rows count by activeSelf, so the ring matches what Refresh enabled; Back is always
            // last.
            List<Selectable> list = new List<Selectable>();
            for (int i = 0; i < rows.Count; i++)
                if (rows[i] != null && rows[i].gameObject.activeSelf) list.Add(rows[i]);
            if (backRow != null) list.Add(backRow);
            for (int i = 0; i < list.Count; i++)
            {
                Navigation n = new Navigation();
                n.mode = Navigation.Mode.Explicit;
                // Indices wrap: with 6 rows and Back, Up from row 0 goes to Back and Down from
                // Back goes to row 0.
                n.selectOnUp = list[(i - 1 + list.Count) % list.Count];
                n.selectOnDown = list[(i + 1) % list.Count];
                list[i].navigation = n;
            }
        }

        private static void Submit(int row)
        {
            if (!open || busy) return;
            // Maps the row to the item it currently shows through the scroll offset.
            int item = offset + row;
            // The template check comes before "Disable all" because with no skins both indices are
            // 0, and item 0 must be the template.
            if (item < menu.ItemCount) menu.ItemSubmit(item);
            else if (item == DumpRow()) SkinDump.Begin();
            else if (item == menu.ItemCount) menu.SubmitDisableAll();

            // Clearing lastStatus makes UpdateInfo treat the current status as new, so a message
            // from this action shows for the full 8 seconds.
            lastStatus = "";
            Refresh(true);
        }

        // Стрелка с верхней или нижней строки листает список, если есть куда.
        private static bool Move(int row, MoveDirection dir)
        {
            // Only the top row moving up and the last active row moving down scroll; other moves
            // return false.
            if (!open || busy) return false;
            if (dir == MoveDirection.Up && row == 0) return Scroll(-1, true);
            if (dir == MoveDirection.Down && row == activeRows - 1) return Scroll(1, true);
            return false;
        }

        // Со «Назад» вниз — к началу списка, вверх — к концу.
        private static bool MoveFromBack(MoveDirection dir)
        {
            // Down from Back scrolls to the first item and Up to the last; it always returns
            // false, unlike Move, which reports whether it scrolled.
            if (!open || busy) return false;
            int total = Total();
            int limit = Math.Min(total, rows.Count);
            int next = offset;
            if (dir == MoveDirection.Down) next = 0;
            else if (dir == MoveDirection.Up) next = Math.Max(0, total - limit);
            if (next != offset)
            {
                offset = next;
                Refresh(false);
            }
            return false;
        }

        // Подпись для строки под курсором; новое сообщение меню держится 8 секунд.
        private static void UpdateInfo(GameObject selected)
        {
            if (info == null) return;

            // -1 is nothing or an outside object, -3 is Back, otherwise the item shown on the
            // selected row.
            int item = -1;
            if (selected != null)
            {
                if (backRow != null && selected == backRow.gameObject) item = -3;
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i] != null && selected == rows[i].gameObject) item = offset + i;
            }

            // Moving to another row cancels a status message still on display.
            if (item != lastItem)
            {
                lastItem = item;
                statusUntil = 0f;
            }

            // Only a new non-empty status starts the 8-second window.
            string status = menu.Status;
            if (status != lastStatus)
            {
                lastStatus = status;
                if (status.Length > 0) statusUntil = Time.unscaledTime + StatusSeconds;
            }

            // Priority: fresh status, then skin caption, then template status or its description,
            // then the "Disable all" caption.
            string text = "";
            if (status.Length > 0 && Time.unscaledTime < statusUntil) text = status;
            else if (item >= 0 && item < menu.ItemCount) text = menu.ItemInfo(item);
            else if (item >= 0 && item == DumpRow()) text = SkinDump.Status.Length > 0 ? SkinDump.Status : SkinDump.About();
            else if (item >= 0 && item == menu.ItemCount) text = L.T("Вернуть обычный вид игры.", "Back to the vanilla look.");

            // With no skins and nothing else to say, the caption explains where to put skins.
            if (menu.ItemCount == 0 && text.Length == 0)
                text = L.T("Скинов пока нет. Кинь скин (zip, rar, 7z или папку) в папку Skins в папке игры — он появится здесь.",
                           "No skins yet. Drop a skin (zip, rar, 7z or a folder) into the Skins folder in the game folder — it will show up here.");

            // Progress, when present, is put in front of whatever text was chosen.
            string progress = Menu.Progress();
            if (progress != null) text = text.Length > 0 ? progress + "  " + text : progress;

            // Cut after assembly, so long progress text can push the rest out.
            if (text.Length > InfoChars) text = text.Substring(0, InfoChars - 3) + "...";
            SetText(info, text);
            UpdatePreview(item);
        }

        // Картинка выделенного скина; нет картинки — прячется.
        private static void UpdatePreview(int item)
        {
            if (preview == null) return;
            // Only skin items can have a preview; other rows, Back and nothing selected hide it.
            Texture tex = item >= 0 && item < menu.ItemCount ? menu.ItemPreview(item) : null;
            if (tex == null)
            {
                if (preview.enabled) preview.enabled = false;
                return;
            }
            if (preview.texture != tex)
            {
                preview.texture = tex;
                float w = tex.width, h = tex.height;
                // Scaled so the larger side equals PreviewSize: a 600×300 texture becomes 300×150;
                // the maximum with 1 avoids dividing by zero for an empty texture.
                float f = PreviewSize / Mathf.Max(1f, Mathf.Max(w, h));   // по большей стороне в рамку
                preview.rectTransform.sizeDelta = new Vector2(w * f, h * f);
            }
            if (!preview.enabled) preview.enabled = true;
        }

        // На время экрана запретить игре паузу: кнопка паузы не должна
        // переключать её мимо экрана.
        private static void HoldPause()
        {
            try
            {
                // A new hold cancels any pending release from an earlier return.
                releaseAtFrame = -1;
                if (pauseHeld != null) return;
                GameManager gm = GameManager.SilentInstance;
                InputHandler ih = gm != null ? gm.inputHandler : null;
                // Only blocked if the game currently allows pausing, so a block the game set
                // itself is never released here.
                if (ih != null && ih.PauseAllowed)
                {
                    ih.PreventPause();
                    pauseHeld = ih;
                }
            }
            catch (Exception) { }
        }

        private static void ReleasePauseSoon()
        {
            // Release waits 3 frames; without a held pause there is nothing to schedule.
            if (pauseHeld != null) releaseAtFrame = Time.frameCount + 3;
        }

        private static void ReleasePause()
        {
            // Safe to call repeatedly: after the first release pauseHeld is null.
            releaseAtFrame = -1;
            if (pauseHeld == null) return;
            try { pauseHeld.AllowPause(); } catch (Exception) { }
            pauseHeld = null;
        }

        /// <summary>
        /// Releases any held pause so the game is not left unable to pause.
        /// </summary>
        internal static void Shutdown() { ReleasePause(); }

        // Спрятать или показать логотип и подзаголовок главного меню.
        private static void FadeTitle(UIManager ui, bool show)
        {
            try
            {
                // The fade methods are looked up by name, public or not; a missing method or title
                // just skips the logo, and errors are logged.
                MethodInfo m = typeof(UIManager).GetMethod(show ? "FadeInSprite" : "FadeOutSprite", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (m != null && ui.gameTitle != null) ui.StartCoroutine((IEnumerator)m.Invoke(ui, new object[] { ui.gameTitle }));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: логотип игры не спрятался: " + e.Message); }
            try
            {
                FieldInfo f = typeof(UIManager).GetField("subtitleFSM", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                object fsm = f != null ? f.GetValue(ui) : null;
                // The as-cast uses Unity's null check, so a destroyed subtitle object is skipped.
                if (fsm as UnityEngine.Object != null)
                {
                    MethodInfo se = fsm.GetType().GetMethod("SendEvent", new Type[] { typeof(string) });
                    // The subtitle gets a "FADE IN" or "FADE OUT" event through a single-string
                    // SendEvent; any failure here is ignored.
                    if (se != null) se.Invoke(fsm, new object[] { show ? "FADE IN" : "FADE OUT" });
                }
            }
            catch (Exception) { }
        }
    }
}
