/*
 * Adds a "Skins" button to the pause menu and the main menu by cloning one of each menu's own
 * buttons, and falls back to an on-screen IMGUI button when cloning fails. A caller polls Tick,
 * which finds the game's UIManager by reflection, builds each clone once and rebuilds it after it
 * is destroyed. Pause-menu clones are not given listeners; their submit, cancel and arrow input
 * reach the RowActions stored in rowActions through Harmony prefixes on the game's input methods.
 * Main-menu clones get a listener and have their up/down navigation spliced in by LinkMain on
 * every tick. Both paths share the open callback and the tried flags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Exuvia
{
    /// <summary>
    /// Static and shared by the menu patches, the clones' callbacks and the overlay, so every
    /// member works on one set of state.
    /// </summary>
    internal static class MenuHook
    {
        /// <summary>
        /// Checked by Tick and DrawOverlay only; turning it off stops new clones and the overlay
        /// but leaves existing clones and patches in place.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Keyed by the pause-menu clone; the Harmony prefixes look up the instance they are called
        /// on here and leave every unregistered button to the game's own code.
        /// </summary>
        private static readonly Dictionary<Selectable, RowActions> rowActions = new Dictionary<Selectable, RowActions>();

        /// <summary>
        /// Per-button handlers used instead of the game's logic; a null handler means that input
        /// goes to the original method.
        /// </summary>
        internal sealed class RowActions
        {
            internal Action Submit;
            internal Action Cancel;
            /// <summary>
            /// Returns true when it handled the move, which makes AnyMove skip the game's
            /// navigation; false lets the game move as usual.
            /// </summary>
            internal Func<MoveDirection, bool> Move;
            /// <summary>
            /// When true, PauseSubmit deselects the button before running Submit.
            /// </summary>
            internal bool DeselectOnSubmit;
        }

        /// <summary>
        /// Seconds of unscaled time between menu checks in Tick, so pausing with timeScale 0 does
        /// not stop them.
        /// </summary>
        private const float CheckEvery = 0.5f;
        private const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static Action<Selectable> open;
        /// <summary>
        /// Compared both by reference and by Unity's == in Tick to notice that the clone was
        /// destroyed.
        /// </summary>
        private static Selectable pauseButton;
        private static MenuButton mainButton;
        private static bool pausePatched;
        /// <summary>
        /// Given to pause-menu clones in place of the donor's button type.
        /// </summary>
        internal const PauseMenuButton.PauseButtonType UnknownType = (PauseMenuButton.PauseButtonType)99;
        /// <summary>
        /// Cached once by PatchPause; null when MenuSelectable has no such method, and then clones
        /// submit without a sound.
        /// </summary>
        private static MethodInfo playSubmitSound;
        private static bool pauseTried;
        private static bool mainTried;
        /// <summary>
        /// Next unscaledTime at which Tick is allowed to look at the menus.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// Built on the first overlay draw, because GUI.skin is only available inside an OnGUI
        /// pass.
        /// </summary>
        private static GUIStyle overlayStyle;
        /// <summary>
        /// Cached FieldInfo for UIManager's static _instance; stays null and is looked up again on
        /// each call if the field is not found.
        /// </summary>
        private static FieldInfo uiInstance;

        // ---------------- регистрация ----------------

        internal static void Register(Selectable button, RowActions actions)
        {
            // Installs the Harmony prefixes before the first button is registered, so its actions
            // take effect at once; later calls return early.
            PatchPause();
            rowActions[button] = actions;
        }

        internal static void Unregister(Selectable button)
        {
            // Only removes the handlers; the prefixes stay installed and pass the button to the
            // original methods from then on.
            rowActions.Remove(button);
        }

        // ---------------- поиск меню и добавление кнопки ----------------

        internal static void Tick(Action<Selectable> onOpen)
        {
            // Stored even while disabled, so clone listeners and the overlay, which read open at
            // click time, always call the latest callback.
            open = onOpen;
            if (!Enabled) { return; }

            // Throttle: for example with now = 10.2 and nextCheck = 10.5 the call returns; at 10.5
            // the work runs and nextCheck becomes 11.0.
            float now = Time.unscaledTime;
            if (now < nextCheck) { return; }
            nextCheck = now + CheckEvery;

            UIManager ui = Ui();
            if (ui == null) { return; }

            // кнопка могла исчезнуть (сменили сцену) и тогда добавляем заново
            if (!ReferenceEquals(pauseButton, null) && pauseButton == null)
            {
                // The stale key still matches by reference, so removing it here drops the
                // destroyed clone's handlers before a new clone is added.
                rowActions.Remove(pauseButton);
                pauseButton = null;
                pauseTried = false;
            }
            if (!ReferenceEquals(mainButton, null) && mainButton == null)
            {
                mainButton = null;
                mainTried = false;
            }

            // The flag is set before the attempt, so a failure is not retried every tick; only the
            // destruction of a built clone clears it.
            if (!pauseTried)
            {
                pauseTried = true;
                try { pauseButton = AddToPause(ui); }
                catch (Exception e) { Plugin.Log.LogWarning("Exuvia: кнопка в меню паузы не добавилась: " + e.Message); }
                if (pauseButton == null)
                {
                    Plugin.Log.LogInfo("Exuvia: в меню паузы будет запасная кнопка «Скины» сверху экрана.");
                }
            }

            // Unlike the pause menu, the main menu is only cloned into once it is actually
            // visible.
            if (!mainTried && MainMenuShown(ui))
            {
                mainTried = true;
                try { mainButton = AddToMain(ui); }
                catch (Exception e) { Plugin.Log.LogWarning("Exuvia: кнопка в главном меню не добавилась: " + e.Message); }
                if (mainButton == null)
                {
                    Plugin.Log.LogInfo("Exuvia: в главном меню будет запасная кнопка «Скины» сверху экрана.");
                }
            }

            if (mainButton != null)
            {
                // Repeated every tick because the game may rebuild the quit button's navigation;
                // failures are ignored and tried again next tick.
                try { LinkMain(ui); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Caption shared by both clones and the overlay button.
        /// </summary>
        internal static string Label()
        {
            return L.T("Скины", "Skins");
        }

        /// <summary>
        /// Returns null instead of throwing when the field is missing or reading it fails, so
        /// callers only need a null check.
        /// </summary>
        internal static UIManager Ui()
        {
            try
            {
                if (uiInstance == null) { uiInstance = typeof(UIManager).GetField("_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); }
                return uiInstance != null ? uiInstance.GetValue(null) as UIManager : null;
            }
            catch (Exception) { return null; }
        }

        private static bool PauseShown(UIManager ui)
        {
            return ui.pauseMenuScreen != null && ui.pauseMenuScreen.gameObject.activeInHierarchy;
        }

        private static bool MainMenuShown(UIManager ui)
        {
            // Visible means active in the hierarchy and more than half faded in; the options
            // object must also exist because AddToMain and LinkMain read it.
            return ui.mainMenuScreen != null && ui.mainMenuScreen.gameObject.activeInHierarchy
                && ui.mainMenuScreen.alpha > 0.5f && ui.mainMenuButtons != null;
        }

        /// <summary>
        /// Returns the clone inserted just above the list's last button, or null when the list, its
        /// entries or a usable donor cannot be found.
        /// </summary>
        private static Selectable AddToPause(UIManager ui)
        {
            MenuScreen screen = ui.pauseMenuScreen;
            if (screen == null) { return null; }

            // Looks on the screen first, then in its children including inactive ones.
            MenuButtonList list = screen.GetComponent<MenuButtonList>();
            if (list == null) { list = screen.GetComponentInChildren<MenuButtonList>(true); }
            if (list == null)
            {
                Plugin.Log.LogInfo("Exuvia: в меню паузы нет списка кнопок (MenuButtonList).");
                return null;
            }

            // entries, Entry and selectable are read by name, so any of them being absent ends the
            // attempt with a log line instead of an exception.
            FieldInfo entriesField = typeof(MenuButtonList).GetField("entries", Priv);
            Type entryType = typeof(MenuButtonList).GetNestedType("Entry", BindingFlags.NonPublic | BindingFlags.Public);
            FieldInfo selField = entryType != null ? entryType.GetField("selectable", Priv) : null;
            Array entries = entriesField != null ? entriesField.GetValue(list) as Array : null;
            if (entries == null || selField == null || entries.Length == 0)
            {
                Plugin.Log.LogInfo("Exuvia: список кнопок меню паузы пуст или устроен иначе.");
                return null;
            }

            List<Selectable> selectables = new List<Selectable>();
            foreach (object item in entries)
            {
                Selectable s = item != null ? selField.GetValue(item) as Selectable : null;
                if (s != null) { selectables.Add(s); }
            }
            if (selectables.Count == 0) { return null; }

            // The last button is the one the clone goes above; the second-to-last is passed as
            // prev to measure row spacing.
            Selectable last = selectables[selectables.Count - 1];
            Selectable donor = null;
            // Scans upward from the second-to-last button for a PauseMenuButton or MenuButton,
            // falling back to the last button only when none of the others qualifies.
            for (int i = selectables.Count - 2; i >= 0 && donor == null; i--) if (selectables[i] is PauseMenuButton || selectables[i] is MenuButton) donor = selectables[i];
            if (donor == null && (last is PauseMenuButton || last is MenuButton)) { donor = last; }

            if (donor == null)
            {
                Plugin.Log.LogInfo("Exuvia: в меню паузы нет кнопки-образца (виды кнопок: " + Kinds(selectables) + ").");
                return null;
            }

            Dump("устройство меню паузы", screen.transform, donor.transform);

            // The collected selectables are passed for centring, so without a LayoutGroup the
            // whole column shifts back by half a row.
            Selectable made = CloneBefore(donor, last, selectables.Count > 1 ? selectables[selectables.Count - 2] : null, selectables);
            if (made == null)
            {
                Plugin.Log.LogInfo("Exuvia: копия кнопки меню паузы не получилась (образец: " + donor.name + ").");
                return null;
            }

            // Created with non-public constructor access, since Entry's constructor may not be
            // public.
            object entry = Activator.CreateInstance(entryType, true);
            selField.SetValue(entry, made);
            CopyEntryExtras(entryType, entries, selField, donor, entry, made);

            Array extended = Array.CreateInstance(entryType, entries.Length + 1);
            // Inserts before the final entry: with [A, B, C, D], at = 3 and the new array is [A,
            // B, C, new, D].
            int at = entries.Length - 1;
            for (int i = 0, j = 0; i < extended.Length; i++) { extended.SetValue(i == at ? entry : entries.GetValue(j++), i); }
            entriesField.SetValue(list, extended);

            // Marks the list for a rebuild and, if it is showing, rebuilds it now so the new entry
            // is used without waiting.
            FieldInfo dirty = typeof(MenuButtonList).GetField("isDirty", Priv);
            if (dirty != null) { dirty.SetValue(list, true); }
            try { if (list.gameObject.activeInHierarchy)    { list.SetupActive(); } }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: меню паузы не пересобралось сразу: " + e.Message); }
            Plugin.Log.LogInfo("Exuvia: в меню паузы добавлена кнопка «" + Label() + "» (образец: " + donor.name + " [" + donor.GetType().Name + "], перед: " + last.name + ", раскладка: " + (made.transform.parent.GetComponent<LayoutGroup>() != null ? "сама игра" : "вручную") + ").");
            return made;
        }

        // Ищем запись, у которой кнопка — donor, и переносим настройки из неё.
        private static void CopyEntryExtras(Type entryType, Array entries, FieldInfo selField, Selectable donor, object entry, Selectable made)
        {
            try
            {
                object source = null;
                // No break, so if several entries hold the donor, the last one found is the
                // source.
                foreach (object e in entries)
                {
                    if (e != null && selField.GetValue(e) == donor) { source = e; }
                }
                if (source == null) { return; }

                // Each extra field is copied only if Entry declares it.
                FieldInfo also = entryType.GetField("alsoAffectParent", Priv);
                if (also != null) { also.SetValue(entry, also.GetValue(source)); }

                FieldInfo groupField = entryType.GetField("group", Priv);
                if (groupField != null && groupField.GetValue(source) as CanvasGroup != null)
                {
                    // The search goes from the clone upward, and IsChildOf limits it to the clone
                    // or its direct parent, so a group on an ancestor shared with the donor is
                    // never taken.
                    CanvasGroup mine = made.GetComponentInParent<CanvasGroup>();
                    if (mine != null && mine.transform.IsChildOf(made.transform.parent)) { groupField.SetValue(entry, mine); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: свойства пункта меню не перенеслись: " + e.Message); }
        }

        /// <summary>
        /// Logs the screen's hierarchy for diagnostics; any error is swallowed so logging cannot
        /// break the menu hook.
        /// </summary>
        internal static void Dump(string what, Transform root, Transform donor)
        {
            try
            {
                StringBuilder sb = new StringBuilder("Exuvia: " + what + ":");
                DumpNode(root, 0, sb, donor);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends one line per node: name, anchored position and size rounded to whole units, an
        /// inactive mark and component names without Transform and CanvasRenderer.
        /// </summary>
        private static void DumpNode(Transform node, int depth, StringBuilder sb, Transform donor)
        {
            // Depths 0 to 6 are printed, at most seven levels.
            if (depth > 6) { return; }
            sb.Append('\n').Append(new string(' ', depth * 2)).Append(node.name);
            RectTransform r = node as RectTransform;
            if (r != null) { sb.Append(" pos=").Append(r.anchoredPosition.ToString("F0")).Append(" size=").Append(r.rect.size.ToString("F0")); }
            if (!node.gameObject.activeSelf) { sb.Append(" (выкл)"); }
            List<string> comps = new List<string>();
            foreach (Component c in node.GetComponents<Component>())
            {
                if (c != null && !(c is Transform) && !(c is CanvasRenderer)) { comps.Add(c.GetType().Name); }
            }
            if (comps.Count > 0) { sb.Append(" [").Append(string.Join(",", comps.ToArray())).Append("]"); }
            // внутри чужих кнопок разворачивать всё поддерево громоздко: разворачиваем только ветвь кнопки-образца
            if (node.GetComponent<Selectable>() != null && (donor == null || (node != donor && !donor.IsChildOf(node)))) { return; }
            for (int i = 0; i < node.childCount; i++) { DumpNode(node.GetChild(i), depth + 1, sb, donor); }
        }

        private static string Kinds(List<Selectable> list)
        {
            List<string> kinds = new List<string>();
            foreach (Selectable s in list) { kinds.Add(s.name + ":" + s.GetType().Name); }
            return string.Join(", ", kinds.ToArray());
        }

        /// <summary>
        /// Runs once per session: pausePatched is set before patching, so a failed patch is not
        /// attempted again.
        /// </summary>
        internal static void PatchPause()
        {
            if (pausePatched) { return; }
            pausePatched = true;
            Harmony harmony = new Harmony("elratra.exuvia.menu");
            playSubmitSound = typeof(MenuSelectable).GetMethod("PlaySubmitSound", Priv);
            // DeclaredOnly limits the lookup to methods PauseMenuButton itself declares; an
            // inherited OnSubmit is not patched and TryPatch logs it.
            TryPatch(harmony, typeof(PauseMenuButton).GetMethod("OnSubmit", Priv | BindingFlags.DeclaredOnly),
                typeof(MenuHook).GetMethod("PauseSubmit", BindingFlags.Static | BindingFlags.NonPublic), "нажатие");
            TryPatch(harmony, typeof(PauseMenuButton).GetMethod("OnCancel", Priv | BindingFlags.DeclaredOnly),
                typeof(MenuHook).GetMethod("PauseCancel", BindingFlags.Static | BindingFlags.NonPublic), "отмена");
            // OnMove is patched on the base Selectable, so AnyMove runs for every selectable in
            // the game.
            TryPatch(harmony, typeof(Selectable).GetMethod("OnMove", Priv | BindingFlags.DeclaredOnly),
                typeof(MenuHook).GetMethod("AnyMove", BindingFlags.Static | BindingFlags.NonPublic), "стрелки");
        }

        /// <summary>
        /// Each patch is tried on its own; a missing method or a Harmony error is logged and the
        /// others still get installed.
        /// </summary>
        private static void TryPatch(Harmony harmony, MethodInfo target, MethodInfo prefix, string what)
        {
            try
            {
                if (target == null || prefix == null) { throw new Exception("метод не найден"); }
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: перехват кнопок меню (" + what + ") не поставился: " + e.Message); }
        }

        /// <summary>
        /// Harmony prefix: returning true runs the game's OnSubmit, returning false skips it;
        /// registered buttons always skip it.
        /// </summary>
        private static bool PauseSubmit(PauseMenuButton __instance)
        {
            RowActions a;
            if (!rowActions.TryGetValue(__instance, out a)) { return true; }
            try
            {
                // A disabled clone swallows the press without acting.
                if (!__instance.interactable) { return false; }
                // The trigger is reset before being set, so a fast second press starts the flash
                // again instead of being merged into the first.
                if (__instance.flashEffect != null)
                {
                    __instance.flashEffect.ResetTrigger("Flash");
                    __instance.flashEffect.SetTrigger("Flash");
                }

                // Deselection happens before Submit, so the window opened by Submit is not
                // fighting the menu for selection.
                if (a.DeselectOnSubmit) { __instance.ForceDeselect(); }

                if (playSubmitSound != null) { playSubmitSound.Invoke(__instance, null); }
                if (a.Submit != null) { a.Submit(); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: нажатие кнопки меню: " + e.Message); }
            // Even when a step threw, the original OnSubmit stays skipped because it would act on
            // the donor's copied settings.
            return false;
        }

        private static bool PauseCancel(PauseMenuButton __instance)
        {
            RowActions a;
            // Without a Cancel handler the game's own cancel behaviour runs.
            if (!rowActions.TryGetValue(__instance, out a) || a.Cancel == null) { return true; }
            try { a.Cancel(); } catch (Exception e) { Plugin.Log.LogWarning("Exuvia: отмена в меню: " + e.Message); }
            return false;
        }

        private static bool AnyMove(Selectable __instance, AxisEventData eventData)
        {
            // Cheap exit for the common case, since this prefix runs for every selectable's
            // movement.
            if (rowActions.Count == 0 || eventData == null) { return true; }
            RowActions a;
            if (!rowActions.TryGetValue(__instance, out a) || a.Move == null) { return true; }
            // A throwing handler falls back to the game's navigation instead of blocking the arrow
            // keys.
            try { return !a.Move(eventData.moveDir); } catch (Exception) { return true; }
        }

        /// <summary>
        /// Uses IMGUI calls, so it must run inside OnGUI; windowOpen hides it while the skins
        /// window is up.
        /// </summary>
        internal static void DrawOverlay(bool windowOpen)
        {
            if (!Enabled || windowOpen || open == null) { return; }
            UIManager ui = Ui();
            if (ui == null) { return; }
            // Draws only for a menu whose attempt has finished without a clone and which is
            // currently showing.
            if (!((pauseTried && pauseButton == null && PauseShown(ui))
                || (mainTried && mainButton == null && MainMenuShown(ui)))) { return; }

            if (overlayStyle == null)
            {
                overlayStyle = new GUIStyle(GUI.skin.button);
                overlayStyle.fontSize = 20;
            }
            // Lays out in a 1080-pixel-high space: at 3840x2160 scale is 2, the virtual width is
            // 1920, and the button's left edge is (1920 - 170) / 2 = 875, centred at any size.
            float scale = Screen.height / Menu.RefHeight;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // GUI.Button returns true on the frame it is clicked; the matrix is restored
            // afterwards so later IMGUI drawing is not scaled.
            if (GUI.Button(new Rect((Screen.width / scale - 170f) / 2f, 20f, 170f, 44f), Label(), overlayStyle))
            {
                // Passes null because there is no menu button to return to.
                open(null);
            }
            GUI.matrix = saved;
        }

        /// <summary>
        /// Clones the options button, or the start button if options is missing, and places it just
        /// above quit.
        /// </summary>
        private static UnityEngine.UI.MenuButton AddToMain(UIManager ui)
        {
            MainMenuOptions options = ui.mainMenuButtons;
            if (options == null || options.quitButton == null) { return null; }
            MenuButton donor = options.optionsButton != null ? options.optionsButton : options.startButton;
            if (donor == null) { return null; }

            // The button currently above quit is used as prev for the spacing; without one the
            // donor is used.
            Selectable above = options.quitButton.navigation.selectOnUp;
            MenuButton made = CloneBefore(donor, options.quitButton, above != null ? above : donor) as MenuButton;
            if (made == null) { return null; }

            Plugin.Log.LogInfo("Exuvia: в главное меню добавлена кнопка «" + Label() + "» (над кнопкой выхода).");
            return made;
        }

        /// <summary>
        /// Splices the clone between quit and whatever quit currently points up to, unless the link
        /// is already in place.
        /// </summary>
        private static void LinkMain(UIManager ui)
        {
            MainMenuOptions options = ui.mainMenuButtons;
            if (options == null || options.quitButton == null || mainButton == null || !MainMenuShown(ui)) { return; }
            MenuButton quit = options.quitButton;
            Navigation qn = quit.navigation;
            // Already linked, so nothing is rewritten; this keeps the per-tick call cheap.
            if (qn.selectOnUp == mainButton) { return; }
            Selectable above = qn.selectOnUp;

            // Navigation is a struct: each change goes into a copy that is written back, otherwise
            // nothing would change.
            Navigation mn = mainButton.navigation;
            mn.mode = Navigation.Mode.Explicit;
            mn.selectOnUp = above;
            mn.selectOnDown = quit;
            mainButton.navigation = mn;
            // Example: with Options above Quit, Options goes down to Skins, Skins goes up to
            // Options and down to Quit, and Quit goes up to Skins.
            if (above != null && above != mainButton)
            {
                Navigation an = above.navigation;
                an.selectOnDown = mainButton;
                above.navigation = an;
            }
            qn.selectOnUp = mainButton;
            quit.navigation = qn;
        }

        /// <summary>
        /// Clone without centring the other buttons.
        /// </summary>
        private static Selectable CloneBefore(Selectable donor, Selectable next, Selectable prev)
        {
            return CloneBefore(donor, next, prev, null);
        }

        /// <summary>
        /// Copies the donor's branch under the nearest ancestor it shares with next, strips the
        /// copied actions, gives it new behaviour and places it where next was.
        /// </summary>
        private static Selectable CloneBefore(Selectable donor, Selectable next, Selectable prev, List<Selectable> centred)
        {
            // Cloning the branch directly under the shared ancestor keeps any wrapper objects
            // around the donor, so the copy matches its siblings.
            Transform common = CommonParent(donor.transform, next.transform);
            if (common == null) { return null; }
            Transform donorNode = ChildUnder(common, donor.transform);
            Transform nextNode = ChildUnder(common, next.transform);
            Transform prevNode = prev != null ? ChildUnder(common, prev.transform) : null;
            if (donorNode == null || nextNode == null || donorNode == common) { return null; }

            // Instantiate copies the active state too; the clone is only activated at the end,
            // after it has been set up.
            GameObject clone = UnityEngine.Object.Instantiate(donorNode.gameObject, common);
            clone.name = "Exuvia Skins Button";
            // The same component type as the donor is looked for, including on inactive children.
            Selectable made = clone.GetComponentInChildren(donor.GetType(), true) as Selectable;
            if (made == null) { UnityEngine.Object.Destroy(clone); return null; }

            // Removes copied Submit and PointerClick triggers and null entries, so clicking the
            // clone does not also fire the donor's actions.
            foreach (EventTrigger trigger in clone.GetComponentsInChildren<EventTrigger>(true))
            {
                if (trigger.triggers != null)
                {
                    trigger.triggers.RemoveAll(e => e == null || e.eventID == EventTriggerType.Submit || e.eventID == EventTriggerType.PointerClick);
                }
            }
            // DestroyImmediate removes the localizer and list condition right away rather than at
            // frame end, so they cannot reset the label or hide the clone once it is enabled.
            foreach (AutoLocalizeTextUI copied in clone.GetComponentsInChildren<AutoLocalizeTextUI>(true)) { UnityEngine.Object.DestroyImmediate(copied); }
            foreach (MenuButtonListCondition copied in clone.GetComponentsInChildren<MenuButtonListCondition>(true)) { UnityEngine.Object.DestroyImmediate(copied); }

            if (made is MenuButton asMenu)
            {
                if (asMenu.OnSubmitPressed == null) { asMenu.OnSubmitPressed = new UnityEngine.Events.UnityEvent(); }
                // Persistent listeners from the serialized donor are switched off one by one
                // because RemoveAllListeners only clears listeners added at runtime.
                for (int i = 0; i < asMenu.OnSubmitPressed.GetPersistentEventCount(); i++)
                {
                    asMenu.OnSubmitPressed.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                }
                asMenu.OnSubmitPressed.RemoveAllListeners();
                asMenu.OnSubmitPressed.AddListener(() => { if (open != null) { open(asMenu); } });
                // open is read when the button is pressed, so the listener follows later Tick
                // calls.
                asMenu.buttonType = MenuButton.MenuButtonType.Proceed;
            }
            else if (made is PauseMenuButton asPause)
            {
                // Registration makes PauseSubmit handle this button instead of the game's
                // OnSubmit.
                asPause.pauseButtonType = UnknownType;
                Register(asPause, new RowActions
                {
                    Submit = () => { if (open != null) { open(asPause); } },
                    DeselectOnSubmit = true,
                });
            }
            else
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // The donor may have been non-interactable; the clone always is.
            made.interactable = true;
            Text label = null;
            // The Text with the largest font is taken as the caption, the first one winning ties;
            // smaller texts keep the donor's words.
            foreach (Text t in clone.GetComponentsInChildren<Text>(true)) { if (label == null || t.fontSize > label.fontSize) { label = t; } }
            if (label != null) { label.text = Label(); }

            // Taking next's sibling index pushes next one place down, which is enough when a
            // LayoutGroup arranges the children.
            clone.transform.SetSiblingIndex(nextNode.GetSiblingIndex());
            // With no LayoutGroup the positions are set by hand: the clone takes next's spot and
            // next moves one row further.
            if (common.GetComponent<LayoutGroup>() == null)
            {
                RectTransform n = nextNode as RectTransform, c = clone.transform as RectTransform, p = prevNode as RectTransform;
                if (n != null && c != null)
                {
                    // Row step from prev to next: prev at (0, -100) and next at (0, -160) give (0,
                    // -60); without a distinct prev, next's height downward.
                    Vector2 shift = p != null && p != n ? n.anchoredPosition - p.anchoredPosition : new Vector2(0f, -n.rect.height);
                    // A step under one unit would stack the buttons, so at least 40 units downward
                    // is used.
                    if (shift.sqrMagnitude < 1f) { shift = new Vector2(0f, -Mathf.Max(40f, n.rect.height)); }
                    c.anchorMin = n.anchorMin; c.anchorMax = n.anchorMax; c.pivot = n.pivot;
                    c.anchoredPosition = n.anchoredPosition;
                    n.anchoredPosition += shift;
                    // Centring: with a step of (0, -60) every listed row and the clone move up 30,
                    // so the column, now one row taller, keeps its centre.
                    if (centred != null)
                    {
                        HashSet<Transform> moved = new HashSet<Transform>();
                        Vector2 half = shift * 0.5f;
                        foreach (Selectable s in centred)
                        {
                            RectTransform r = s != null ? ChildUnder(common, s.transform) as RectTransform : null;
                            // The set makes sure a branch holding several listed selectables moves
                            // only once.
                            if (r != null && moved.Add(r)) { r.anchoredPosition -= half; }
                        }
                        // The clone is not in the list, so it is shifted separately.
                        if (moved.Add(c)) { c.anchoredPosition -= half; }
                    }
                }
            }

            // Activated last, after its actions, caption and position are set.
            clone.SetActive(true);
            return made;
        }

        /// <summary>
        /// Nearest ancestor of a that also contains b; for one transform its parent, and null when
        /// they share no ancestor.
        /// </summary>
        private static Transform CommonParent(Transform a, Transform b)
        {
            if (a == b) { return a.parent; }
            // IsChildOf is also true for t itself, so if b is an ancestor of a, b is returned.
            for (Transform t = a.parent; t != null; t = t.parent) { if (b.IsChildOf(t)) { return t; } }
            return null;
        }

        /// <summary>
        /// Walks up from node to its ancestor directly under container; returns null when node is
        /// not below container.
        /// </summary>
        private static Transform ChildUnder(Transform container, Transform node)
        {
            Transform c = node;
            while (c != null && c.parent != container) { c = c.parent; }
            return c;
        }
    }
}
