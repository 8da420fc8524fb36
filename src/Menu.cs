/*
 * Runs an in-game skin screen drawn with IMGUI and also hands the same list to a button-driven
 * screen through index-based accessors. Reload rescans the three stores, BuildRows turns every
 * pack and every pending archive into one Row, and every engine is asked to re-apply what is
 * enabled. Buttons drawn in Draw never act directly: they put a delegate in queued, which Update
 * runs outside the GUI pass, and slow work such as installing or reloading textures goes through
 * Later so it runs two frames on, after the status text has been drawn. While open, Show and Close
 * take and give back the hero's input blocker, a click blocker, the game's pause and the cursor
 * state. selectedKey ties the list, the detail pane and the result of each toggle together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Exuvia
{
    /// <summary>
    /// Экран выбора скинов внутри самой игры: список скинов, описание выбранного,
    /// включение и выключение, установка нового из папки Skins.
    /// Рисуется через IMGUI, масштаб берётся из высоты экрана.
    /// </summary>
    internal sealed class Menu
    {
        /// <summary>
        /// Holds the Key of the highlighted row rather than an index, so the selection survives
        /// BuildRows. The empty start value matches no row, because every key begins with "c:",
        /// "s:" or "z:".
        /// </summary>
        private string selectedKey = "";
        /// <summary>
        /// Last message shown in the footer. Show and Prepare clear it, each action overwrites it,
        /// and deferred steps overwrite it again when they finish.
        /// </summary>
        private string status = "";

        // Одна строка списка — скин в формате Customizer, скин Stitchwork или
        // архив (папка) из Skins, который ещё не установлен.
        private sealed class Row
        {
            /// <summary>
            /// Prefix plus pack name or archive file name. The prefix keeps a pack and an archive
            /// that share a name apart. BuildRows sets exactly one of P, S and A per row.
            /// </summary>
            internal string Key;
            internal PackInfo P;
            internal StitchPack S;
            internal ArchiveInfo A;
            /// <summary>
            /// P takes precedence when set. A row holding only an archive reports false.
            /// </summary>
            internal bool Enabled => P == null ? S != null && S.Enabled : P.Enabled;
        }

        /// <summary>
        /// Order is PackStore packs, then StitchStore packs, then archives. The index-based
        /// accessors below use this order, so an index is only meaningful until the next Reload.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();

        // Заметка о пропущенных при установке DLL из папки скина. Читается
        // по разу на папку, а не на каждом кадре.
        private readonly Dictionary<string, string> dllNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Virtual screen height. Draw scales all GUI by Screen.height / RefHeight, so every size
        /// here is in 1080-high units. At 720 pixels the scale is 0.667 and the 1240-wide window
        /// takes about 827 pixels.
        /// </summary>
        internal const float RefHeight = 1080f;
        private const float WindowW = 1240f;
        private const float WindowH = 820f;
        private const float ListW = 740f;
        private const float RowH = 36f;

        /// <summary>
        /// Set by Show and cleared by Close. Update, KeepCursor and Toggle read it.
        /// </summary>
        internal bool Open;
        private Vector2 scrollList;
        /// <summary>
        /// One slot per frame: a second button press before Update runs replaces the first
        /// delegate.
        /// </summary>
        private Action queued;
        /// <summary>
        /// Also a single slot. A new call to Later replaces an action that has not run yet.
        /// </summary>
        private Action later;                // на следующий кадр, после перечитывания списка
        /// <summary>
        /// -1 means no deferred action is pending.
        /// </summary>
        private int laterAtFrame = -1;
        /// <summary>
        /// -1 means no delayed pause release is pending.
        /// </summary>
        private int pauseBackAtFrame = -1;   // когда вернуть паузу

        /// <summary>
        /// Button to refocus on Close. Only OpenFrom sets it.
        /// </summary>
        private UnityEngine.UI.Selectable returnTo;
        private bool cursorWasVisible;
        private CursorLockMode cursorWasLocked;
        /// <summary>
        /// The exact hero instance the input blocker was added to, so Close removes it from that
        /// same instance.
        /// </summary>
        private HeroController blockedHero;

        // Пока меню открыто, клики не проходят в игру под экраном.
        private readonly ClickBlocker blocker = new ClickBlocker();

        // Пока меню открыто, игра не может встать на паузу.
        private InputHandler pauseHeld;

        /// <summary>
        /// Background of the toggle button on an enabled row.
        /// </summary>
        private static readonly Color ColOn = new Color(0.55f, 1f, 0.60f);
        /// <summary>
        /// Background of the highlighted row button.
        /// </summary>
        private static readonly Color ColSelected = new Color(0.55f, 0.85f, 1f);
        /// <summary>
        /// Text colour of warnStyle.
        /// </summary>
        private static readonly Color ColWarn = new Color(1f, 0.55f, 0.45f);
        /// <summary>
        /// Background of the retry button on archive rows.
        /// </summary>
        private static readonly Color ColInstall = new Color(1f, 0.9f, 0.55f);

        /// <summary>
        /// Switches between Show and Close. A menu opened this way has returnTo null, so Close
        /// moves focus nowhere.
        /// </summary>
        internal void Toggle()
        {
            if (Open)
            {
                Close();
            }
            else
            {
                Show();
            }
        }

        /// <summary>
        /// Ignored while the menu is open, which keeps the first returnTo.
        /// </summary>
        internal void OpenFrom(UnityEngine.UI.Selectable button)
        {
            if (Open)
            {
                return;
            }
            Show();
            returnTo = button;
        }

        /// <summary>
        /// Reload runs first, so the rows and the engines reflect the disk before AutoInstall looks
        /// for new items. The cursor state is saved here, before KeepCursor in Draw overrides it,
        /// so Close can put it back. The hero may not exist yet; Update adds the blocker once it
        /// appears.
        /// </summary>
        private void Show()
        {
            Open = true;
            status = "";
            Reload();
            // Новое в папке Skins ставится само.
            if (Installer.HasNew)
            {
                AutoInstall();
            }
            cursorWasVisible = Cursor.visible;
            cursorWasLocked = Cursor.lockState;
            blockedHero = HeroController.SilentInstance;
            if (blockedHero != null)
            {
                blockedHero.AddInputBlocker(this);
            }
            blocker.Show();
            HoldPause();
        }

        // Запрещает паузу игры, пока открыто меню.
        private void HoldPause()
        {
            // Clearing pauseBackAtFrame first means reopening within the three-frame delay cancels
            // the pending release. pauseHeld is still set in that case, so the existing hold is
            // kept.
            try
            {
                pauseBackAtFrame = -1;
                if (pauseHeld != null)
                {
                    return;
                }
                var gm = GameManager.SilentInstance;
                InputHandler input = gm != null ? gm.inputHandler : null;
                // The hold is taken only when pause is currently allowed. If the game already
                // forbids pause, pauseHeld stays null and Close will not re-allow a pause this
                // menu never blocked.
                if (input != null && input.PauseAllowed)
                {
                    input.PreventPause();
                    pauseHeld = input;
                }
            }
            catch (Exception)
            {
            }
        }

        // Снова разрешает паузу. Без now разрешение откладывается на три кадра,
        // чтобы кнопка, закрывшая меню, не открыла сразу паузу.
        private void ReleasePause(bool now)
        {
            // With nothing held, any pending delayed release is dropped as well.
            if (pauseHeld == null)
            {
                pauseBackAtFrame = -1;
                return;
            }
            if (!now)
            {
                // Close at frame 500 sets 503. The first Update at frame 503 or later calls
                // ReleasePause(true).
                pauseBackAtFrame = Time.frameCount + 3;
                return;
            }
            try
            {
                // A throw from AllowPause is ignored. pauseHeld is still cleared below, so the
                // release is not retried.
                pauseHeld.AllowPause();
            }
            catch (Exception)
            {
            }
            pauseHeld = null;
            pauseBackAtFrame = -1;
        }

        /// <summary>
        /// Releases pause at once, skipping the three-frame delay. Open, the blockers and the
        /// cursor are left as they are.
        /// </summary>
        internal void Shutdown()
        {
            ReleasePause(true);
        }

        /// <summary>
        /// Undoes what Show took, in the same order: hero blocker, click blocker, pause, then the
        /// saved cursor state.
        /// </summary>
        internal void Close()
        {
            if (!Open)
            {
                return;
            }
            Open = false;
            if (blockedHero != null)
            {
                blockedHero.RemoveInputBlocker(this);
            }
            blockedHero = null;
            blocker.Hide();
            ReleasePause(false);
            Cursor.visible = cursorWasVisible;
            Cursor.lockState = cursorWasLocked;

            // Фокус возвращается на кнопку, из которой открыли меню.
            var back = returnTo;
            returnTo = null;
            // Focus moves back only if the button is still active and interactable. Any exception
            // here is ignored; everything else is already restored by this point.
            try
            {
                if (back != null && back.gameObject.activeInHierarchy && back.interactable)
                {
                    back.Select();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scans the PackStore, StitchStore and Installer sources in turn and logs only when the
        /// scan took over 100 ms. It then rebuilds the rows and requests every engine, so enabled
        /// packs take effect without a separate apply step.
        /// </summary>
        private void Reload()
        {
            System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();
            PackStore.Scan();
            StitchStore.Scan();
            Installer.Scan();
            if (t.ElapsedMilliseconds > 100)
            {
                Plugin.Log.LogInfo("Exuvia: перечитывание списка скинов заняло " + t.ElapsedMilliseconds + " мс.");
            }
            BuildRows();
            // Всё включённое применяется сразу, без отдельной кнопки.
            Engine.Request();
            SpriteEngine.Request();
            RequestExtras();
        }

        // Остальные движки: картинки, тексты, звуки, перекраска.
        private static void RequestExtras()
        {
            T2DEngine.Request();
            TextEngine.Request();
            SoundEngine.Request();
            RecolorEngine.Request();
        }

        /// <summary>
        /// Clears dllNotes together with the rows, so notes for changed folders are read fresh.
        /// </summary>
        internal void BuildRows()
        {
            rows.Clear();
            dllNotes.Clear();
            foreach (PackInfo p in PackStore.Packs)
            {
                rows.Add(new Row { Key = "c:" + p.Name, P = p });
            }
            foreach (StitchPack p in StitchStore.Packs)
            {
                rows.Add(new Row { Key = "s:" + p.Name, S = p });
            }
            foreach (ArchiveInfo a in Installer.Archives)
            {
                rows.Add(new Row { Key = "z:" + a.FileName, A = a });
            }
        }

        /// <summary>
        /// Steps run in order: hero blocker, delayed pause release, Escape, then the queued and
        /// deferred actions. When Escape closes the menu the method returns early, so an action
        /// queued in that same frame stays in queued and runs on a later Update.
        /// </summary>
        internal void Update()
        {
            // Герой мог появиться уже после открытия меню.
            if (Open && blockedHero == null && HeroController.SilentInstance != null)
            {
                blockedHero = HeroController.SilentInstance;
                blockedHero.AddInputBlocker(this);
            }

            // После закрытия пауза разрешается с задержкой.
            if (!Open && pauseBackAtFrame >= 0 && Time.frameCount >= pauseBackAtFrame)
            {
                ReleasePause(true);
            }

            if (Open && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Действия кнопок выполняются здесь, вне отрисовки GUI.
            if (queued != null)
            {
                // The slot is copied and cleared before the call, so the action can queue a new
                // one without it being wiped.
                Action go = queued;
                queued = null;
                go();
            }
            if (laterAtFrame >= 0 && Time.frameCount >= laterAtFrame)
            {
                // Frame and slot are reset before running, so the action may call Later again.
                laterAtFrame = -1;
                Action go = later;
                later = null;
                if (go != null)
                {
                    go();
                }
            }
        }

        /// <summary>
        /// Scheduled at frame 100, the action runs on the first Update with frameCount 102 or more.
        /// By then OnGUI has drawn the status text set just before the call.
        /// </summary>
        private void Later(Action action)
        {
            later = action;
            laterAtFrame = Time.frameCount + 2;
        }

        // Пока меню открыто, курсор виден и свободен. Зовётся каждый кадр.
        internal void KeepCursor()
        {
            if (!Open)
            {
                return;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// The texture directories are snapshotted before the change so TexturesChanged can compare
        /// against them afterwards. A non-null note from SetEnabled aborts the method, leaving the
        /// selection and engines untouched. disabled collects the names the store reports as turned
        /// off. In exclusive mode the loop then also turns off StitchStore packs sharing any
        /// collection with this pack. Example status: "Enabled: A. Disabled: B, C."
        /// </summary>
        private void Toggle(PackInfo pack)
        {
            bool newState = !pack.Enabled;
            bool exclusive = Plugin.ExclusiveOnConflict.Value;
            HashSet<string> before = PackStore.Texture2DDirs();
            List<string> disabled = new List<string>();
            string note = PackStore.SetEnabled(pack, newState, exclusive, disabled);
            if (note != null)
            {
                status = L.T("Не вышло: ", "Failed: ") + note;
                return;
            }
            if (newState && exclusive)
            {
                foreach (StitchPack other in StitchStore.Packs)
                {
                    if (other.Enabled && StitchStore.Shares(other, pack.CollectionNames()))
                    {
                        StitchStore.SetEnabled(other, false);
                        disabled.Add(other.Name);
                    }
                }
            }
            selectedKey = "c:" + pack.Name;
            Engine.Request();
            SpriteEngine.Request();
            RequestExtras();
            string shown = newState
                ? L.T("Включён: ", "Enabled: ") + pack.Name + (disabled.Count > 0 ? L.T(". Выключен: ", ". Disabled: ") + string.Join(", ", disabled.ToArray()) : "") + "."
                : L.T("Выключен: ", "Disabled: ") + pack.Name + ".";
            bool gained;
            bool lost;
            TexturesChanged(before, out gained, out lost);
            if (gained || lost)
            {
                // The finished status is passed in so the deferred texture step can rebuild its
                // message on top of it.
                shown += MenuTextures(shown, gained, lost);
            }
            status = shown;
        }

        // Появился или пропал пак с Texture2D.
        private static void TexturesChanged(HashSet<string> before, out bool gained, out bool lost)
        {
            HashSet<string> after = PackStore.Texture2DDirs();
            gained = false;
            lost = false;
            foreach (string d in after)
            {
                if (!before.Contains(d))
                {
                    gained = true;
                }
            }
            foreach (string d in before)
            {
                if (!after.Contains(d))
                {
                    lost = true;
                }
            }
        }

        /// <summary>
        /// Conflicts are resolved before this pack's own SetEnabled runs. Unlike the PackStore
        /// path, a failure note does not abort: the engines are still requested, and the note is
        /// appended to the status as "not saved".
        /// </summary>
        private void Toggle(StitchPack pack)
        {
            bool newState = !pack.Enabled;
            // При включении выключаются другие паки, которые меняют те же коллекции.
            List<string> disabled = new List<string>();
            HashSet<string> before = PackStore.Texture2DDirs();
            if (newState && Plugin.ExclusiveOnConflict.Value)
            {
                foreach (StitchPack other in StitchStore.Packs)
                {
                    if (other != pack && other.Enabled && StitchStore.Shares(other, pack.Collections))
                    {
                        StitchStore.SetEnabled(other, false);
                        disabled.Add(other.Name);
                    }
                }
                // Loops over a copy of PackStore.Packs, so changes SetEnabled makes to that list
                // cannot disturb the loop. Each clashing pack is turned off with exclusive false
                // and a throwaway list, so only that pack is affected, and its own note is not
                // shown.
                foreach (PackInfo other in new List<PackInfo>(PackStore.Packs))
                {
                    if (other.Enabled && StitchStore.Shares(pack, other.CollectionNames()))
                    {
                        PackStore.SetEnabled(other, false, false, new List<string>());
                        disabled.Add(other.Name);
                    }
                }
            }
            string note = StitchStore.SetEnabled(pack, newState);
            selectedKey = "s:" + pack.Name;
            Engine.Request();
            SpriteEngine.Request();
            RequestExtras();
            string shown = (newState ? L.T("Включён: ", "Enabled: ") : L.T("Выключен: ", "Disabled: ")) + pack.Name + ".";
            if (disabled.Count > 0)
            {
                shown += L.T(" Выключен: ", " Disabled: ") + string.Join(", ", disabled.ToArray()) + ".";
            }
            if (newState)
            {
                // The loading text is added only when enabling. The actual progress appears in the
                // engine line in the footer.
                shown += L.T(" Спрайты загружаются.", " Sprites are loading.");
            }
            bool gained;
            bool lost;
            TexturesChanged(before, out gained, out lost);
            if (gained || lost)
            {
                shown += MenuTextures(shown, gained, lost);
            }
            if (note != null)
            {
                shown += L.T(" Выбор не сохранился: ", " The choice was not saved: ") + note;
            }
            status = shown;
        }

        // Устанавливает всё новое из папки Skins через пару кадров, чтобы
        // сообщение о замирании игры успело показаться.
        private void AutoInstall()
        {
            status = L.T("В папке Skins есть новое, устанавливаю — игра может замереть на несколько секунд…", "Found new items in the Skins folder, installing — the game may freeze for a few seconds…");
            Later(delegate
            {
                List<string> done = new List<string>();
                List<string> failed = new List<string>();
                // Fills done with installed names and failed with failure texts.
                Installer.ProcessAll(done, failed);
                // Превью могли устареть после распаковки.
                Preview.Forget();
                // Rebuilds the rows so newly installed packs appear before the selection search
                // below.
                Reload();
                string shown = "";
                if (done.Count > 0)
                {
                    shown = L.T("Установлено: ", "Installed: ") + string.Join(", ", done.ToArray()) + L.T(". Скин выключен — нажми «Включить».", ". The skin is off — press Enable.");
                    // Сразу курсор на него, чтобы «Включить» было под рукой.
                    string name = done[0];
                    foreach (Row r in rows)
                    {
                        // A row matches on P.Name or S.Name, or when the name is a whole folder
                        // segment of S.Dir. For example, the name Foo matches a Dir containing the
                        // platform separator, then Foo, then the separator again.
                        bool match = (r.P != null && r.P.Name == name)
                                     || (r.S != null && (r.S.Name == name
                                                         || r.S.Dir.IndexOf(Path.DirectorySeparatorChar + name + Path.DirectorySeparatorChar,
                                                                           StringComparison.OrdinalIgnoreCase) >= 0));
                        if (match)
                        {
                            selectedKey = r.Key;
                            break;
                        }
                    }
                }
                if (Installer.SkippedDlls.Count > 0)
                {
                    // Appended after the install text, with a space only when something is already
                    // there.
                    shown = shown + (shown.Length > 0 ? " " : "") + SkippedText(string.Join(", ", Installer.SkippedDlls.ToArray()));
                }
                if (failed.Count > 0)
                {
                    foreach (string f in failed)
                    {
                        Plugin.Log.LogWarning("Exuvia: не установлено: " + f);
                    }
                    // Every failure goes to the log, but the status shows only the first and a
                    // count. failed ["a", "b", "c"] gives "Not installed: a (and 2)".
                    shown = shown + (shown.Length > 0 ? " " : "")
                          + L.T("Не установлено: ", "Not installed: ") + failed[0]
                          + (failed.Count > 1 ? L.T(" (и ещё ", " (and ") + (failed.Count - 1) + ")" : "");
                }
                status = shown;
            });
        }

        // Повтор упавшей установки: ошибки забываются, установка идёт заново.
        private void RetryInstall()
        {
            Installer.ForgetFailures();
            AutoInstall();
        }

        private void DisableAll()
        {
            // Checked before disabling, because afterwards the directory set would be empty.
            bool hadTexture2D = PackStore.Texture2DDirs().Count > 0;
            string note = PackStore.DisableAll();
            string extra = StitchStore.DisableAll();
            Engine.Request();
            SpriteEngine.Request();
            RequestExtras();
            if (note != null || extra != null)
            {
                // PackStore's note wins, so a StitchStore failure is shown only when PackStore
                // succeeded. On failure the texture step is skipped.
                status = L.T("Не вышло: ", "Failed: ") + (note ?? extra);
            }
            else
            {
                status = L.T("Все скины выключены (обычные текстуры).", "All skins off (vanilla textures).");
                if (hadTexture2D)
                {
                    status += MenuTextures(status, false, true);
                }
            }
        }

        // После появления или исчезновения пака с Texture2D меню и интерфейс
        // перечитываются. Если вернуть обычные текстуры нельзя, они станут
        // обычными только после перезапуска игры.
        private string MenuTextures(string note, bool gained, bool lost)
        {
            string restartNote = L.T(" Меню и интерфейс станут обычными после перезапуска игры.", " Menus and UI go back to normal after a game restart.");
            if (!gained)
            {
                if (!T2D.Available())
                {
                    return "";
                }
                if (!T2D.CanRestore)
                {
                    return restartNote;
                }
            }
            Later(delegate
            {
                // A non-null result is treated as the error message.
                string err = T2D.Reload();
                string shown;
                if (err != null)
                {
                    shown = L.T(" Меню и интерфейс не применились: ", " Menus and UI failed: ") + err;
                }
                else if (gained)
                {
                    shown = L.T(" Меню и интерфейс применены.", " Menus and UI applied.");
                }
                else
                {
                    shown = L.T(" Меню и интерфейс снова обычные.", " Menus and UI are back to normal.");
                }
                // The restart note is added even after a successful reload when a pack with
                // Texture2D was also lost and T2D cannot restore, for example when one such pack
                // replaced another.
                if (err == null && lost && !T2D.CanRestore)
                {
                    shown += restartNote;
                }
                status = note + shown;
            });
            return gained
                ? L.T(" Применяю меню и интерфейс, это может занять несколько секунд…", " Applying menus and UI, this can take a few seconds…")
                : L.T(" Возвращаю обычные меню и интерфейс…", " Restoring the normal menus and UI…");
        }

        // Перечитывает список и ставит новое из папки Skins.
        private void Rescan()
        {
            Reload();
            status = L.T("Список обновлён", "List refreshed");
            if (Installer.HasNew)
            {
                AutoInstall();
            }
        }

        /// <summary>
        /// All layout is done in 1080-high units under a scaling matrix. The previous GUI.matrix is
        /// restored at the end so other GUI drawn after this is unaffected.
        /// </summary>
        internal void Draw()
        {
            EnsureStyles();
            KeepCursor();
            float scale = Screen.height / RefHeight;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // Затемнение на весь экран и окно по центру.
            float vw = Screen.width / scale;
            GUI.DrawTexture(new Rect(0f, 0f, vw, RefHeight), shadeTex);
            Rect rect = new Rect((vw - WindowW) / 2f, (RefHeight - WindowH) / 2f, WindowW, WindowH);
            GUI.Box(rect, GUIContent.none, windowStyle);

            GUILayout.BeginArea(new Rect(rect.x + 22f, rect.y + 16f, rect.width - 44f, rect.height - 32f));
            GUILayout.Label(L.T("Exuvia — скины", "Exuvia — skins"), titleStyle);

            // Предупреждение, если загружен и прежний Customizer.
            if (Plugin.CustomizerLoaded())
            {
                GUILayout.Label(L.T("Customizer.dll всё ещё загружен. Exuvia его заменяет: переименуй Customizer.dll в .off, иначе работа дублируется.", "Customizer.dll is still loaded. Exuvia replaces it: rename Customizer.dll to .off or the work is done twice."), warnStyle);
            }

            GUILayout.Space(6f);
            // Linear search by key. If the selected pack has gone after a rescan, row stays null
            // and the pane shows the prompt.
            Row row = null;
            foreach (Row r in rows)
            {
                if (r.Key == selectedKey)
                {
                    row = r;
                }
            }
            GUILayout.BeginHorizontal();
            DrawList();
            GUILayout.Space(18f);
            GUILayout.BeginVertical();
            GUILayout.Label(L.T("О скине", "Skin info"), headStyle);
            if (row == null)
            {
                GUILayout.Label(L.T("Выбери скин слева.", "Pick a skin on the left."), dimStyle);
            }
            else if (row.P != null)
            {
                DrawDetails(row.P);
            }
            else if (row.S != null)
            {
                DrawDetails(row.S);
            }
            else
            {
                // Reached when neither P nor S is set, which BuildRows leaves only for archive
                // rows.
                DrawDetails(row.A);
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            DrawFooter();

            GUILayout.EndArea();
            GUI.matrix = saved;
        }

        /// <summary>
        /// The list scrolls inside a fixed 470-unit height.
        /// </summary>
        private void DrawList()
        {
            GUILayout.BeginVertical(GUILayout.Width(ListW));
            GUILayout.Label(L.T("Скины", "Skins"), headStyle);
            scrollList = GUILayout.BeginScrollView(scrollList, GUILayout.Height(470f));
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                GUILayout.BeginHorizontal();
                string text;
                if (row.P != null)
                {
                    text = (row.Enabled ? "[x]  " : "[  ]  ") + row.P.Name;
                }
                else if (row.S != null)
                {
                    text = (row.Enabled ? "[x]  " : "[  ]  ") + row.S.Name + "   · Stitchwork";
                }
                else
                {
                    text = L.T("не установлено:  ", "not installed:  ") + row.A.FileName;
                }
                // Выбранная строка подсвечивается.
                GUI.backgroundColor = row.Key == selectedKey ? ColSelected : Color.white;
                if (GUILayout.Button(text, rowStyle))
                {
                    selectedKey = row.Key;
                }

                // The delegate runs later in Update, so it captures this row object rather than
                // reading rows then.
                Row target = row; // действие выполнится позже, в Update
                if (row.A != null)
                {
                    // Не установившийся архив: поправил файл или докачал — повторить вручную.
                    GUI.backgroundColor = ColInstall;
                    if (GUILayout.Button(L.T("Повторить", "Retry"), buttonStyle, GUILayout.Width(170f)))
                    {
                        selectedKey = row.Key;
                        // Retry also selects the row, so the detail pane shows that archive and
                        // its error.
                        queued = RetryInstall;
                    }
                }
                else
                {
                    GUI.backgroundColor = row.Enabled ? ColOn : Color.white;
                    if (GUILayout.Button(row.Enabled ? L.T("Выключить", "Disable") : L.T("Включить", "Enable"), buttonStyle, GUILayout.Width(170f)))
                    {
                        if (target.P != null)
                        {
                            queued = delegate { Toggle(target.P); };
                        }
                        else
                        {
                            queued = delegate { Toggle(target.S); };
                        }
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }
            // Shown inside the scroll view when there are no packs and no archives.
            if (rows.Count == 0)
            {
                GUILayout.Label(L.T("Скинов нет. Кинь скин (zip, rar, 7z или папку) в папку Skins в папке игры и нажми «Обновить список».", "No skins. Drop a skin (zip, rar, 7z or a folder) into the Skins folder in the game folder and press Refresh list."), textStyle);
            }
            GUILayout.EndScrollView();
            GUILayout.Label(L.T("Новый скин: кинь zip, rar, 7z или папку в Skins (в папке игры) — установится сам.", "New skin: drop a zip, rar, 7z or a folder into Skins (in the game folder) — it installs itself."), dimStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Sizes are shown as Bytes / 1048576 with one decimal, so 5,767,168 bytes shows 5.5 MB.
        /// </summary>
        private void DrawDetails(PackInfo pack)
        {
            GUILayout.Label(pack.Name, labelStyle);
            GUILayout.Label(L.T("Формат Customizer. Состояние: ", "Customizer format. State: ") + (pack.Enabled ? L.T("включён", "enabled") : L.T("выключен", "disabled")), dimStyle);
            GUILayout.Label(L.T("Коллекций: ", "Collections: ") + pack.CollectionCount + L.T(",  файлов: ", ",  files: ") + pack.FileCount + ",  " + (pack.Bytes / (1024.0 * 1024.0)).ToString("0.0") + L.T(" МБ", " MB"), dimStyle);
            GUILayout.Space(4f);

            GUILayout.Label(L.T("Заменяет: ", "Replaces: ") + Summary(pack.CollectionNames(), pack.Texture2DCount > 0), textStyle);
            if (pack.Texture2DCount > 0)
            {
                GUILayout.Space(4f);
                GUILayout.Label(L.T("Есть папка Texture2D (" + pack.Texture2DCount + " файлов: меню, интерфейс, часть Хорнет).", "Has a Texture2D folder (" + pack.Texture2DCount + " files: menus, UI, part of Hornet)."), textStyle);
            }

            // The clash list is recomputed on every draw. It appears only for a disabled pack
            // while exclusive mode is on, listing what PackStore.WouldDisable returns.
            if (!pack.Enabled && Plugin.ExclusiveOnConflict.Value)
            {
                List<PackInfo> clash = PackStore.WouldDisable(pack);
                if (clash.Count > 0)
                {
                    GUILayout.Space(4f);
                    GUILayout.Label(L.T("Включение выключит: ", "Enabling will disable: ") + Names(clash), warnStyle);
                }
            }
        }

        /// <summary>
        /// Collections are copied and sorted ignoring case before Summary, so the six names shown
        /// come first alphabetically. The extra categories are joined with commas, and the line is
        /// omitted when none apply.
        /// </summary>
        private void DrawDetails(StitchPack pack)
        {
            GUILayout.Label(pack.Name + (pack.Author.Length > 0 ? L.T("  — автор ", "  — by ") + pack.Author : ""), labelStyle);
            GUILayout.Label(L.T("Формат Stitchwork. Состояние: ", "Stitchwork format. State: ") + (pack.Enabled ? L.T("включён", "enabled") : L.T("выключен", "disabled")), dimStyle);
            if (!pack.Own)
            {
                GUILayout.Label(StitchNote() + ".", dimStyle);
            }
            if (pack.Description.Length > 0)
            {
                GUILayout.Label(pack.Description, textStyle);
            }
            GUILayout.Label(L.T("Спрайтов: ", "Sprites: ") + pack.SpriteCount + L.T(",  коллекций: ", ",  collections: ") + pack.Collections.Count + ",  " + (pack.Bytes / (1024.0 * 1024.0)).ToString("0.0") + L.T(" МБ", " MB"), dimStyle);
            GUILayout.Space(4f);
            List<string> names = new List<string>(pack.Collections);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            GUILayout.Label(L.T("Заменяет: ", "Replaces: ") + Summary(names, false), textStyle);
            StringBuilder extras = new StringBuilder();
            if (pack.SheetCount > 0)
            {
                extras.Append(L.T("целые листы спрайтов (", "whole sprite sheets (") + pack.SheetCount + ")");
            }
            if (pack.WholeTextures > 0)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("целые текстуры меню и интерфейса (", "whole menu and UI textures (") + pack.WholeTextures + ")");
            }
            if (pack.VideoDirs > 0)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("заставки", "cutscene videos"));
            }
            if (pack.T2DFiles > 0)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("картинки меню, инвентаря, фонов и эффектов (", "menu, inventory, background and effect images (") + pack.T2DFiles + ")");
            }
            if (pack.SoundFiles > 0)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("звуки (", "sounds (") + pack.SoundFiles + ")");
            }
            if (pack.HasText)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("тексты", "texts"));
            }
            if (pack.HasRecolor)
            {
                extras.Append((extras.Length > 0 ? ", " : "") + L.T("перекраска сцен", "scene recolor"));
            }
            if (extras.Length > 0)
            {
                GUILayout.Space(4f);
                GUILayout.Label(L.T("Также применяются: ", "Also applied: ") + extras + ".", textStyle);
            }
            GUILayout.Label(L.T("Свою DLL автора (если она есть в архиве) мод не ставит.", "The author's own DLL (if the archive has one) is not installed."), dimStyle);
            if (pack.Problems.Count > 0)
            {
                GUILayout.Label(L.T("Проблемы в паке: ", "Pack problems: ") + pack.Problems.Count + L.T(" (подробности в логе)", " (see the log)"), warnStyle);
            }
        }

        /// <summary>
        /// In the ternary below, the size is concatenated only onto the archive branch, so a folder
        /// shows no size.
        /// </summary>
        private void DrawDetails(ArchiveInfo archive)
        {
            GUILayout.Label(archive.FileName, labelStyle);
            GUILayout.Label(archive.IsFolder ? L.T("Папка в Skins", "Folder in Skins") : L.T("Архив в папке Skins,  ", "Archive in the Skins folder,  ") + (archive.Len / (1024.0 * 1024.0)).ToString("0.0") + L.T(" МБ", " MB"), dimStyle);
            if (archive.Error != null)
            {
                GUILayout.Label(L.T("Не установилось: ", "Not installed: ") + archive.Error, warnStyle);
                GUILayout.Label(L.T("Исправь и нажми «Повторить», либо убери это из папки Skins.", "Fix it and press Retry, or remove it from the Skins folder."), dimStyle);
            }
            else
            {
                GUILayout.Label(L.T("Ещё не установлено. Нажми «Обновить список».", "Not installed yet. Press Refresh list."), textStyle);
            }
        }

        /// <summary>
        /// Every button only queues its action. Close is queued too, so the window finishes drawing
        /// this frame before Open is cleared.
        /// </summary>
        private void DrawFooter()
        {
            if (status.Length > 0)
            {
                GUILayout.Label(status, textStyle);
            }
            GUILayout.Label(EngineLine(), dimStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("Всё выключить", "Disable all"), buttonStyle, GUILayout.Width(220f)))
            {
                queued = delegate { DisableAll(); };
            }
            if (GUILayout.Button(L.T("Обновить список", "Refresh list"), buttonStyle, GUILayout.Width(220f)))
            {
                queued = delegate { Rescan(); };
            }
            if (GUILayout.Button(L.T("Закрыть", "Close") + "  [" + Plugin.MenuKeyName + "]", buttonStyle, GUILayout.Width(220f)))
            {
                queued = delegate { Close(); };
            }
            GUILayout.EndHorizontal();
        }

        // Сводка подмен, впереди — прогресс фоновой загрузки, если она идёт.
        private static string EngineLine()
        {
            string line = L.T("Атласов подменено: ", "Atlases replaced: ") + Engine.AppliedCount + " (~" + Engine.CachedMegabytes.ToString("0") + L.T(" МБ)", " MB)") + L.T(",  спрайтов: ", ",  sprites: ") + SpriteEngine.AppliedSprites + " (~" + SpriteEngine.Megabytes.ToString("0") + L.T(" МБ)", " MB)") + L.T(",  картинок T2D: ", ",  T2D images: ") + T2DEngine.SpriteCount + " (~" + T2DEngine.Megabytes.ToString("0") + L.T(" МБ)", " MB)");
            if (SpriteEngine.Busy)
            {
                line = L.T("Загружаю спрайты ", "Loading sprites ") + SpriteEngine.DoneSprites + "/" + SpriteEngine.TotalSprites + "…  " + line;
            }
            else if (Engine.Pending)
            {
                line = L.T("Загружаю текстуры…  ", "Loading textures…  ") + line;
            }
            return line;
        }

        private static string Names(List<PackInfo> list)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(list[i].Name);
            }
            return sb.ToString();
        }

        // Список названий коллекций. Показываются первые несколько.
        private static string Summary(List<string> names, bool hasTexture2D)
        {
            if (names.Count == 0)
            {
                return hasTexture2D ? L.T("только папка Texture2D (см. ниже)", "only the Texture2D folder (see below)") : L.T("ничего (нет подходящих файлов)", "nothing (no matching files)");
            }
            StringBuilder sb = new StringBuilder();
            int show = Math.Min(names.Count, 6);
            for (int i = 0; i < show; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(names[i]);
            }
            if (names.Count > show)
            {
                sb.Append(L.T(" и ещё ", " and ") + (names.Count - show) + L.T("", " more"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 1×1 texture used as a stretched fill. HideAndDontSave keeps it out of the hierarchy and
        /// out of scene unloading.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private GUIStyle windowStyle;
        private GUIStyle titleStyle;
        private GUIStyle headStyle;
        private GUIStyle labelStyle;
        private GUIStyle dimStyle;
        private GUIStyle textStyle;
        private GUIStyle warnStyle;
        private GUIStyle buttonStyle;
        private GUIStyle rowStyle;
        private Texture2D windowTex;
        private Texture2D shadeTex;

        /// <summary>
        /// Built lazily from inside Draw, because GUI.skin can only be read during OnGUI. It is
        /// rebuilt when windowTex compares equal to null, for example after Unity destroys the
        /// texture. The style chains are: dim and head derive from label, title from head, warn
        /// from the word-wrapped text style, and row from button.
        /// </summary>
        private void EnsureStyles()
        {
            if (windowStyle != null && windowTex != null)
            {
                return;
            }
            windowTex = Solid(new Color(0.06f, 0.07f, 0.10f, 0.96f));
            shadeTex = Solid(new Color(0f, 0f, 0f, 0.45f));

            windowStyle = new GUIStyle(GUI.skin.box);
            windowStyle.normal.background = windowTex;

            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 20;
            labelStyle.alignment = TextAnchor.MiddleLeft;
            labelStyle.wordWrap = false;
            labelStyle.clipping = TextClipping.Clip;
            labelStyle.fixedHeight = RowH;
            labelStyle.normal.textColor = Color.white;

            dimStyle = new GUIStyle(labelStyle);
            dimStyle.normal.textColor = new Color(0.7f, 0.74f, 0.8f);

            headStyle = new GUIStyle(labelStyle);
            headStyle.fontSize = 22;
            headStyle.fontStyle = FontStyle.Bold;

            titleStyle = new GUIStyle(headStyle);
            titleStyle.fontSize = 28;
            titleStyle.fixedHeight = 42f;

            textStyle = new GUIStyle(GUI.skin.label);
            textStyle.fontSize = 19;
            textStyle.wordWrap = true;
            textStyle.alignment = TextAnchor.UpperLeft;
            textStyle.normal.textColor = Color.white;

            warnStyle = new GUIStyle(textStyle);
            warnStyle.normal.textColor = ColWarn;

            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.fontSize = 19;
            buttonStyle.fixedHeight = RowH;
            buttonStyle.wordWrap = false;
            buttonStyle.clipping = TextClipping.Clip;

            rowStyle = new GUIStyle(buttonStyle);
            rowStyle.alignment = TextAnchor.MiddleLeft;
        }

        // ====== Доступ к списку для экрана на кнопках ======

        internal int ItemCount => rows.Count;

        /// <summary>
        /// Does not check the index, unlike ItemPreview and ItemSubmit, so callers must pass a
        /// value within ItemCount.
        /// </summary>
        internal string ItemName(int i)
        {
            Row row = rows[i];
            if (row.P != null)
            {
                return row.P.Name;
            }
            return row.S != null ? row.S.Name : row.A.FileName;
        }

        internal bool ItemEnabled(int i)
        {
            return rows[i].Enabled;
        }

        // Строка — архив, который ещё не установлен.
        internal bool ItemFailed(int i)
        {
            // True for every archive row, including ones not yet tried whose Error is null.
            return rows[i].A != null;
        }

        // Картинка скина для списка (Preview.cs). Для неустановленного архива — пусто.
        internal Texture ItemPreview(int i)
        {
            if (i < 0 || i >= rows.Count)
            {
                return null;
            }
            Row row = rows[i];
            if (row.P != null)
            {
                // The second argument is false for PackStore packs and true for StitchStore packs.
                return Preview.Get(row.P.Dir, false);
            }
            return row.S != null ? Preview.Get(row.S.Dir, true) : null;
        }

        // Заметка о DLL автора, которые не поставлены: читается из exuvia-extra.txt в папке скина.
        private string DllNote(string home)
        {
            if (string.IsNullOrEmpty(home))
            {
                return "";
            }
            string cached;
            if (dllNotes.TryGetValue(home, out cached))
            {
                return cached;
            }
            string text = "";
            try
            {
                string manifest = Path.Combine(home, Installer.ExtraFile);
                if (File.Exists(manifest))
                {
                    string all = string.Join(", ", File.ReadAllLines(manifest)).Trim();
                    if (all.Length > 0)
                    {
                        text = SkippedText(all);
                    }
                }
            }
            catch (Exception)
            {
            }
            dllNotes[home] = text;
            return text;
        }

        private static string SkippedText(string names)
        {
            return L.T("Мод автора " + names + " не поставлен (он в архиве).", "The author's " + names + " was not installed (it is in the archive).");
        }

        // Пометка для скинов, сделанных под Stitchwork.
        internal static string StitchNote()
        {
            return L.T("Сделан для Stitchwork, полная поддержка только там", "Made for Stitchwork, fully supported only there");
        }

        // Строка под именем: состояние скина и что он меняет.
        internal string ItemInfo(int i)
        {
            Row row = rows[i];
            if (row.A != null)
            {
                return row.A.Error == null
                    ? L.T("Ещё не установлено. Нажми, чтобы установить.", "Not installed yet. Press to install.")
                    : L.T("Не установилось: ", "Not installed: ") + row.A.Error + L.T(" Нажми, чтобы повторить.", " Press to retry.");
            }

            string note = row.Enabled ? L.T("Включён", "On") : L.T("Выключен", "Off");
            string dll = DllNote(row.P != null ? row.P.Dir : Path.GetDirectoryName(row.S.Dir.TrimEnd('\\', '/')));
            if (dll.Length > 0)
            {
                // SkippedText ends in a period, which is trimmed here so the sentence does not end
                // with two.
                note += ". " + dll.TrimEnd('.');
            }
            if (row.S != null)
            {
                // Falls back in this order: description, author, sprite count, sheet count. The
                // author is appended when a description is also present.
                string what = row.S.Description.Length > 0 ? row.S.Description
                    : row.S.Author.Length > 0 ? L.T("автор ", "by ") + row.S.Author
                    : row.S.SpriteCount > 0 ? L.T("спрайтов: ", "sprites: ") + row.S.SpriteCount : L.T("листов: ", "sheets: ") + row.S.SheetCount;
                if (row.S.Description.Length > 0 && row.S.Author.Length > 0)
                {
                    what += L.T(" — автор ", " — by ") + row.S.Author;
                }
                return note + ". " + (row.S.Own ? "" : StitchNote() + ". ") + what;
            }
            return note + L.T(". Меняет: ", ". Changes: ") + Plainly(row.P.CollectionNames(), row.P.Texture2DCount > 0) + ".";
        }

        // Коллекции простыми словами: Хорнет, меню и интерфейс, прочее.
        private static string Plainly(List<string> names, bool hasTexture2D)
        {
            bool hornet = false;
            int other = 0;
            foreach (string n in names)
            {
                if (n.StartsWith("Knight", StringComparison.OrdinalIgnoreCase)
                    || n.IndexOf("Hornet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hornet = true;
                }
                else
                {
                    other++;
                }
            }
            var parts = new List<string>();
            if (hornet)
            {
                parts.Add(L.T("Хорнет", "Hornet"));
            }
            if (hasTexture2D)
            {
                parts.Add(L.T("меню и интерфейс", "menus and UI"));
            }
            if (other > 0)
            {
                parts.Add(L.T("прочее (предметы, эффекты, враги): ", "other (items, effects, enemies): ") + other);
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : L.T("ничего (нет подходящих файлов)", "nothing (no matching files)");
        }

        /// <summary>
        /// Acts at once rather than through queued. An out-of-range index does nothing; an archive
        /// row reruns the whole install.
        /// </summary>
        internal void ItemSubmit(int i)
        {
            if (i < 0 || i >= rows.Count)
            {
                return;
            }
            Row row = rows[i];
            if (row.P != null)
            {
                Toggle(row.P);
            }
            else if (row.S != null)
            {
                Toggle(row.S);
            }
            else
            {
                RetryInstall();
            }
        }

        internal void SubmitDisableAll()
        {
            DisableAll();
        }

        /// <summary>
        /// Archive rows count as disabled, so pending archives alone give false.
        /// </summary>
        internal bool AnyEnabled
        {
            get
            {
                foreach (Row row in rows)
                {
                    if (row.Enabled)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal string Status => status;

        // Перечитывает список и ставит новое из Skins до показа экрана.
        internal void Prepare()
        {
            status = "";
            Reload();
            if (Installer.HasNew)
            {
                AutoInstall();
            }
        }

        // Идёт ли загрузка атласов или спрайтов сейчас.
        internal static string Progress()
        {
            if (SpriteEngine.Busy)
            {
                return L.T("Загружаю спрайты ", "Loading sprites ") + SpriteEngine.DoneSprites + "/" + SpriteEngine.TotalSprites + "…";
            }
            return Engine.Pending ? L.T("Загружаю текстуры…", "Loading textures…") : null;
        }
    }
}
