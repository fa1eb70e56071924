/*
 * Draws two IMGUI pages of the overlay: a hotkey reference dashboard and an indicator control
 * page. The hotkey page lays out summary tiles and groups of rows from the guide arrays. Clicking
 * a row stores it in selectedHotkey, which the group highlight and the help panel both read. The
 * indicator page computes its whole layout at the start of each draw. Its visibility flags are
 * loaded lazily from PlayerPrefs into nullable fields, and its toggles write back through
 * PlayerPrefs, DecisionRuntime or the sweep settings file. GUI styles are built on the first draw,
 * so these methods belong in the IMGUI pass.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Lynx.Trading.Contracts;
using UnityEngine;
using UnityEngine.UI;
using Lynx.ChartData.Contracts;


namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Draws a heading, then one card per row starting 78 px below r.y, each rowHeight tall
        /// minus a 4 px gap. For example, with r.y = 100 and rowHeight = 42, row 2 sits at y = 262
        /// and is 38 px tall. Rows are not clipped to r, so the caller must size r for the array
        /// length.
        /// </summary>
        private void DrawHotkeyGroup(Rect r, int icon, string title, string subtitle, HotkeyGuideRow[] rows, float rowHeight)
        {
            HotkeyHeading(r, icon, title, subtitle);
            for (int i = 0; i < rows.Length; i++)
            {
                HotkeyGuideRow row = rows[i];
                Rect card = new Rect(r.x + 12f, r.y + 78f + i * rowHeight, r.width - 24f, rowHeight - 4f);
                HotkeyCard(card);
                // The highlight uses reference identity, so only the exact instance stored by
                // SelectHotkeyGuide is highlighted, not an equal copy.
                if (ReferenceEquals(selectedHotkey, row))
                    DrawSolidRect(new Rect(card.x + 1f, card.y + 1f, card.width - 2f, card.height - 2f), new Color(0.018f, 0.13f, 0.18f));
                // An invisible button covers the whole card and shows row.Detail as its tooltip.
                // The badge and labels drawn after it appear on top and do not take the click.
                if (GUI.Button(card, new GUIContent("", row.Detail), GUIStyle.none)) SelectHotkeyGuide(row);
                // The badge is 39% of the card width, capped at 165 px. A 300 px card gives a 117
                // px badge; a 500 px card hits the cap.
                float keyWidth = Mathf.Min(165f, card.width * 0.39f);
                Rect keyRect = new Rect(card.x + 5f, card.y + 4f, keyWidth, card.height - 8f);
                DrawSolidRect(keyRect, new Color(0.06f, 0.47f, 0.57f));
                DrawSolidRect(new Rect(keyRect.x + 1f, keyRect.y + 1f, keyRect.width - 2f, keyRect.height - 2f), new Color(0.018f, 0.09f, 0.125f));
                // Mouse gestures are told apart from keyboard keys only by colour: amber for
                // mouse, cyan for keys.
                ConnectionText(keyRect, row.Key, hotkeyBadge, row.Mouse ? TerminalTheme.Amber : HotkeyCyan);
                // The 44 px subtracted here leaves room for the left gap and the trailing ">"
                // marker at the card's right edge.
                GUI.Label(new Rect(keyRect.xMax + 12f, card.y + 3f, card.width - keyWidth - 44f, card.height - 6f), row.Text, hotkeyDescription);
                ConnectionText(new Rect(card.xMax - 20f, card.y + 4f, 16f, card.height - 8f), ">", hotkeyBadge, HotkeyCyan);
            }
        }

        /// <summary>
        /// Content width never drops below 540 px; narrower areas scroll sideways. Width decides
        /// two layouts. At 1250 px or more, the three group columns sit side by side. At 1050 px or
        /// more, the metric tiles form one row of four. Below those widths, groups stack vertically
        /// and the tiles form two rows of two.
        /// </summary>
        private void DrawHotkeysDashboard(Rect area)
        {
            EnsureConnectionStyles();
            // Only hotkeyBadge is checked, so both hotkey styles are always created together. They
            // copy header and connectionCopy, so those must exist by now.
            if (hotkeyBadge == null)
            {
                hotkeyBadge = new GUIStyle(header) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
                hotkeyDescription = new GUIStyle(connectionCopy) { alignment = TextAnchor.MiddleLeft, fontSize = 12 };
                hotkeyDescription.normal.textColor = new Color(0.74f, 0.85f, 0.91f);
            }
            float width = Mathf.Max(540f, area.width - 18f), gap = 14f;
            bool groupsAcross = width >= 1250f; int metricColumns = width >= 1050f ? 4 : 2;
            float metricWidth = (width - 36f - gap * (metricColumns - 1)) / metricColumns;
            // This is the top of the group area: 88 px of title plus one or two 110 px tile rows
            // plus 14 px. That gives 212 px with four columns and 322 px with two.
            float metricHeight = 88 + (metricColumns == 4 ? 110 : 220) + 14, groupHeight = 600f;
            // Traced: at width 1300, height = 212 + 600 + 18 = 830. At width 1000, height = 322 +
            // 1800 + 28 + 18 = 2168, because the three 600 px groups stack with two 14 px gaps.
            float height = metricHeight + (groupsAcross ? groupHeight : groupHeight * 3f + gap * 2f) + 18f;
            // When the page is short, the scroll content height is area.height - 1, just under the
            // viewport, so a short page does not exceed it. The background below fills the full
            // visible area either way.
            hotkeysScroll = GUI.BeginScrollView(area, hotkeysScroll, new Rect(0f, 0f, width, Mathf.Max(area.height - 1f, height)));
            DrawSolidRect(new Rect(0f, 0f, width, Mathf.Max(area.height, height)), new Color(0.035f, 0.057f, 0.07f));
            DrawHotkeyArtwork(new Rect(22f, 12f, 48f, 42f), 0);
            GUI.Label(new Rect(82f, 12f, width - 104f, 35f), "HOTKEYS", connectionTitle);
            GUI.Label(new Rect(82f, 50f, width - 104f, 24f), "Learn terminal shortcuts for faster execution. Select a command for details.", connectionCopy);
            // The tile shows the combined row count of all four guide arrays, so it changes
            // automatically when the arrays change.
            int total = TradingHotkeyGuide.Length + ChartHotkeyGuide.Length + SearchHotkeyGuide.Length + DepthHotkeyGuide.Length;
            string[] titles = { "TOTAL SHORTCUTS", "TRADING ACTIONS", "CHART CONTROLS", "HOTKEY MAP" };
            string[] values = { total.ToString(), TradingHotkeyGuide.Length.ToString(), ChartHotkeyGuide.Length.ToString(), "Built-in bindings" };
            string[] details = { "Commands and mouse gestures", "Entry, exits and order management", "Navigation and scaling", "Fixed shortcuts · reference guide" };
            for (int i = 0; i < 4; i++)
            {
                // Tiles fill row by row. With two columns, tile 3 lands in column 1 at y = 88 +
                // 110 = 198.
                Rect metric = new Rect(18f + (i % metricColumns) * (metricWidth + gap), 88 + (i / metricColumns) * 110, metricWidth, 96f);
                HotkeyCard(metric); DrawHotkeyArtwork(new Rect(metric.x + 10f, metric.y + 15f, 62f, 62f), i);
                GUI.Label(new Rect(metric.x + 84f, metric.y + 10f, metric.width - 94f, 20f), titles[i], muted);
                ConnectionText(new Rect(metric.x + 84f, metric.y + 33f, metric.width - 94f, 28f), values[i], connectionValue, HotkeyCyan);
                GUI.Label(new Rect(metric.x + 84f, metric.y + 65f, metric.width - 94f, 28f), details[i], connectionCopy);
            }
            float groupWidth = groupsAcross ? (width - 36f - gap * 2f) / 3f : width - 36f;
            // In the stacked layout, each group drops by groupHeight + gap. The middle group
            // starts at metricHeight + 614 and the right group at metricHeight + 1228.
            Rect left = new Rect(18f, metricHeight, groupWidth, groupHeight), middle = new Rect(groupsAcross ? 18f + groupWidth + gap : 18f, groupsAcross ? metricHeight : metricHeight + groupHeight + gap, groupWidth, groupHeight), right = new Rect(groupsAcross ? 18f + (groupWidth + gap) * 2f : 18f, groupsAcross ? metricHeight : metricHeight + (groupHeight + gap) * 2f, groupWidth, groupHeight);
            DrawHotkeyGroup(left, 4, "TRADE ACTIONS", "Execute and manage positions on the active instrument.", TradingHotkeyGuide, 42f);
            // The middle column is split into two groups: 362 px for charts, a 14 px gap, then 224
            // px for search. Together they fill exactly the 600 px groupHeight.
            DrawHotkeyGroup(new Rect(middle.x, middle.y, middle.width, 362f), 5, "CHART & VIEW", "Navigate and control your charts.", ChartHotkeyGuide, 39f);
            DrawHotkeyGroup(new Rect(middle.x, middle.y + 376f, middle.width, 224f), 7, "SEARCH & TABS", "Find symbols and manage chart tabs.", SearchHotkeyGuide, 43f);
            // The right column stacks depth (132 px), help (316 px from +146) and runtime (124 px
            // from +476). The runtime panel ends exactly at 600 px.
            DrawHotkeyGroup(new Rect(right.x, right.y, right.width, 132f), 6, "DEPTH / SPECIAL", "Manual depth and potential reward/risk.", DepthHotkeyGuide, 43f);
            DrawHotkeyHelp(new Rect(right.x, right.y + 146f, right.width, 316f));
            DrawHotkeyRuntime(new Rect(right.x, right.y + 476f, right.width, 124f));
            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows either the selected command's key and detail or, when nothing is selected, five
        /// static tips. The early return keeps the two states from overlapping.
        /// </summary>
        private void DrawHotkeyHelp(Rect r)
        {
            HotkeyHeading(r, 8, "HOTKEY HELP", selectedHotkey == null ? "Tips for using terminal shortcuts." : "Selected command · click another row to learn more.");
            float y = r.y + 82f;
            if (selectedHotkey != null)
            {
                ConnectionText(new Rect(r.x + 18f, y, r.width - 36f, 25f), selectedHotkey.Key, header, HotkeyCyan);
                GUI.Label(new Rect(r.x + 18f, y + 33f, r.width - 36f, 108f), selectedHotkey.Detail, connectionCopy);
                // Clearing selectedHotkey returns this panel to the tips. It also removes the row
                // highlight in DrawHotkeyGroup, which compares against the same field.
                if (GUI.Button(new Rect(r.x + 18f, r.yMax - 48f, 130f, 30f), "BACK TO TIPS", panel)) selectedHotkey = null;
                return;
            }
            string[] tips = { "Learn entry and exit first", "Practice in Emulation Mode", "Check context before acting", "Keep navigation handy", "Fixed key bindings" };
            string[] copy = {
                "Alt+1 / Alt+3: Chase. Alt+A / Alt+D: market.",
                "Use simulated positions to learn each command.",
                "Order commands apply according to the current mode.",
                "Tab fits the chart; Space returns to live data.",
                "This page is a guide; it does not remap shortcuts."
            };
            // copy is indexed with the loop over tips, so both arrays must stay the same length.
            // Each tip takes a 44 px band.
            for (int i = 0; i < tips.Length; i++)
            {
                ConnectionText(new Rect(r.x + 16f, y + i * 44, 24f, 25f), (i + 1).ToString(), hotkeyBadge, HotkeyCyan);
                GUI.Label(new Rect(r.x + 48f, y + i * 44, r.width - 64f, 20f), tips[i], header);
                GUI.Label(new Rect(r.x + 48f, y + 21f + i * 44, r.width - 64f, 24f), copy[i], connectionCopy);
            }
        }

        /// <summary>
        /// Shows real mode only when bybitPrivate exists and its TradingEnabled is true. A missing
        /// bybitPrivate therefore reads as emulation mode.
        /// </summary>
        private void DrawHotkeyRuntime(Rect r)
        {
            HotkeyCard(r);
            DrawHotkeyArtwork(new Rect(r.x + 12f, r.y + 9f, 34f, 34f), 9);
            GUI.Label(new Rect(r.x + 55f, r.y + 16f, r.width - 70f, 24f), "RUNTIME CONTEXT", header);
            bool real = bybitPrivate != null && bybitPrivate.TradingEnabled;
            DrawHotkeyArtwork(new Rect(r.x + 14f, r.y + 60f, 34f, 34f), real ? 10 : 11);
            ConnectionText(new Rect(r.x + 58f, r.y + 55f, r.width - 74f, 24f), real ? "REAL MODE" : "EMULATION MODE", header, real ? TerminalTheme.Amber : HotkeyCyan);
            GUI.Label(new Rect(r.x + 58f, r.y + 81f, r.width - 74f, 30f), real ? "Order shortcuts can submit real exchange orders." : "Trading shortcuts use the emulator in this mode.", connectionCopy);
        }

        /// <summary>
        /// Draws a named icon from one of two sources. First choice is a region of a shared artwork
        /// sheet, drawn in its own colours. The fallback is a separate texture per name, tinted
        /// with color. The "activity" icon in amber always skips the sheet, so that case can show
        /// the tint.
        /// </summary>
        private void DrawIndicatorIcon(Rect rect, string name, Color color)
        {
            if (!indicatorsArtworkLoaded)
            {
                indicatorsArtwork = Resources.Load<Texture2D>("IndicatorsIcons/artwork-sheet");
                // The flag is set even if the load returned null. A missing sheet is therefore
                // looked up only once, and every later icon uses the fallback path.
                indicatorsArtworkLoaded = true;
            }
            Rect source;
            if (indicatorsArtwork != null && IndicatorsArtworkRegions.TryGetValue(name, out source) && (name != "activity" || color != TerminalTheme.Amber))
            {
                // The region is scaled to fit rect with its aspect ratio kept, then centred. For
                // example, a 128x96 region in a 64x64 rect gets scale 0.5. It becomes 64x48 with
                // an 8 px margin above and below.
                float scale = Mathf.Min(rect.width / source.width, rect.height / source.height);
                Rect dest = new Rect(rect.center.x - source.width * scale * 0.5f, rect.center.y - source.height * scale * 0.5f, source.width * scale, source.height * scale);
                Color prior = GUI.color;
                // Drawing in white keeps the sheet's own colours, so the color argument has no
                // effect on this path.
                GUI.color = Color.white;
                // Regions are measured from the sheet's top, but texture coordinates start at the
                // bottom, so v is flipped. A region at y = 100, 50 px tall, on a 1024 px sheet
                // starts at v = 1 - 150/1024 ≈ 0.854.
                GUI.DrawTextureWithTexCoords(dest, indicatorsArtwork, new Rect(source.x / indicatorsArtwork.width, 1f - (source.y + source.height) / indicatorsArtwork.height, source.width / indicatorsArtwork.width, source.height / indicatorsArtwork.height), true);
                GUI.color = prior;
                return;
            }
            Texture2D texture;
            // The per-name cache also stores null results. A missing icon file is loaded once and
            // then skipped silently on every later frame.
            if (!indicatorIcons.TryGetValue(name, out texture)) { texture = Resources.Load<Texture2D>("IndicatorsIcons/" + name); indicatorIcons[name] = texture; }
            if (texture == null) return;
            Color old = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }

        /// <summary>
        /// A blue 1 px frame surrounds an inset button. The leading spaces in the label leave room
        /// for the icon, which is drawn after the button so it appears on top.
        /// </summary>
        private bool IndicatorIconButton(Rect r, string icon, string text)
        {
            DrawSolidRect(r, TerminalTheme.Blue);
            bool clicked = GUI.Button(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), "     " + text, panel);
            DrawIndicatorIcon(new Rect(r.x + 7f, r.center.y - 13f, 26f, 26f), icon, TerminalTheme.Blue);
            return clicked;
        }

        private void DrawIndicatorSummary(Rect r, string icon, string caption, string value, string detail, Color color)
        {
            ConnectionCard(r);
            // Cards at least 340 px wide put a large icon on the left and start the text at 78 px.
            // Narrower cards move a small icon to the top-right corner and start the text at 16
            // px.
            bool wide = r.width >= 340f; float textX = wide ? 78 : 16;
            DrawIndicatorIcon(wide ? new Rect(r.x + 8f, r.y + 22f, 64f, 64f) : new Rect(r.xMax - 46f, r.y + 8f, 34f, 34f), icon, color);
            GUI.Label(new Rect(r.x + textX, r.y + 12f, r.width - textX - 16f, 20f), caption, muted);
            ConnectionText(new Rect(r.x + textX, r.y + 37f, r.width - textX - 16f, 30f), value, connectionValue, color);
            GUI.Label(new Rect(r.x + textX, r.y + 73f, r.width - textX - 16f, 30f), detail, connectionCopy);
        }

        private void DrawIndicatorGroup(Rect r, string icon, string title, string detail)
        {
            ConnectionCard(r);
            // The two core titles always use their own artwork, whatever icon the caller passes.
            DrawIndicatorIcon(new Rect(r.x + 8f, r.y + 7f, 40f, 40f), title == "CORE MODELS" ? "core-models" : title == "ADVANCED ANALYSIS" ? "advanced-analysis" : icon, TerminalTheme.Blue);
            GUI.Label(new Rect(r.x + 54f, r.y + 10f, r.width - 70f, 21f), title, header);
            GUI.Label(new Rect(r.x + 54f, r.y + 32f, r.width - 70f, 20f), detail, muted);
        }

        /// <summary>
        /// Maps a card title to an icon name by exact string match. Any title not listed, such as
        /// "BOOK DEPTH MOTION", falls back to "network".
        /// </summary>
        private static string IndicatorCardIcon(string title)
        {
            switch (title)
            {
                case "CLASSIC INDICATORS": return "classic";
                case "ENTRY / EXIT + CONFIDENCE": return "target";
                case "SELL PRESSURE": return "arrow-down";
                case "GAPS": return "chart-line";
                case "TILT": return "tilt";
                case "SWEEP DETECTOR": return "radar";
                case "BOOK DYNAMICS": return "book-dynamics";
                default: return "network";
            }
        }

        /// <summary>
        /// The card stores no state. It calls toggle with the negation of the enabled value it was
        /// given, and the next frame shows the change only if the caller's source reflects it. If a
        /// settings action exists, the toggle shrinks to min(180, width - 154) to leave room for
        /// the 124 px settings button. A 300 px card gets a 146 px toggle.
        /// </summary>
        private void DrawIndicatorCard(Rect r, string title, string description, bool enabled, Action<bool> toggle, Action settings = null)
        {
            DrawIndicatorCardSurface(r, title, description, enabled, IndicatorCardIcon(title));
            Rect toggleRect = new Rect(r.x + 12f, r.yMax - 46f, settings == null ? 180f : Mathf.Min(180f, r.width - 154f), 34f);
            if (DrawIndicatorCardToggle(toggleRect, enabled, title)) toggle(!enabled);
            if (settings != null && IndicatorIconButton(new Rect(r.xMax - 136f, r.yMax - 46f, 124f, 34f), "settings", "SETTINGS")) settings();
        }

        private void DrawIndicatorCardSurface(Rect r, string title, string description, bool enabled, string icon)
        {
            // Only indicatorOnSwitch is checked, so the on and off switch styles are always
            // created together on first use.
            if (indicatorOnSwitch == null)
            {
                indicatorOnSwitch = new GUIStyle(panel); indicatorOnSwitch.normal.background = Solid(new Color(0f, 0.15f, 0.19f)); indicatorOnSwitch.hover.background = Solid(new Color(0.02f, 0.21f, 0.25f));
                indicatorOffSwitch = new GUIStyle(panel); indicatorOffSwitch.normal.background = Solid(new Color(0.035f, 0.065f, 0.075f));
            }
            if (enabled) DrawSolidRect(r, TerminalTheme.Blue);
            else ConnectionCard(r);
            DrawSolidRect(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), new Color(0.028f, 0.047f, 0.057f));
            DrawIndicatorIcon(new Rect(r.x + 8f, r.y + 8f, 44f, 44f), icon, enabled ? TerminalTheme.Blue : TerminalTheme.Muted);
            GUI.Label(new Rect(r.x + 60f, r.y + 15f, r.width - 76f, 30f), title, header);
            // The description height, r.height - 108, leaves room for the title above and the 46
            // px toggle row below. With a 206 px card, the text spans y + 50 to y + 148.
            GUI.Label(new Rect(r.x + 60f, r.y + 50f, r.width - 76f, r.height - 108f), description, indicatorDescription);
        }

        private bool DrawIndicatorCardToggle(Rect toggleRect, bool enabled, string title)
        {
            // The button has no visible text, only a tooltip such as "Disable TILT". The switch
            // icon and the ON/OFF label are drawn over it.
            bool clicked = GUI.Button(toggleRect, new GUIContent("", (enabled ? "Disable " : "Enable ") + title), enabled ? indicatorOnSwitch : indicatorOffSwitch);
            DrawIndicatorIcon(new Rect(toggleRect.x + 8f, toggleRect.y + 3f, 38f, 28f), enabled ? "toggle-on" : "toggle-off", enabled ? TerminalTheme.Green : TerminalTheme.Muted);
            GUI.Label(new Rect(toggleRect.x + 51f, toggleRect.y + 7f, toggleRect.width - 54f, 22f), enabled ? "ON · ENABLED" : "OFF · DISABLED", header);
            return clicked;
        }

        /// <summary>
        /// Each flag is read from PlayerPrefs on first access and cached in a nullable field. A
        /// missing key counts as visible because the default is 1. Later changes assign the field
        /// directly, so the getter returns the new value without reading PlayerPrefs again.
        /// </summary>
        private bool BookDynamicsVisible { get { return (bookDynamicsVisible ?? (bookDynamicsVisible = PlayerPrefs.GetInt("BookDynamicsVisible", 1) != 0)).Value; } }
        private bool ClassicIndicatorsVisible { get { return (classicVisible ?? (classicVisible = PlayerPrefs.GetInt("ClassicIndicatorsVisible", 1) != 0)).Value; } }
        private bool SellPressureVisible { get { return (sellPressureVisible ?? (sellPressureVisible = PlayerPrefs.GetInt("SellPressureVisible", 1) != 0)).Value; } }
        private bool GapsVisible { get { return (gapsVisible ?? (gapsVisible = PlayerPrefs.GetInt("GapsVisible", 1) != 0)).Value; } }
        private bool TiltVisible { get { return (tiltVisible ?? (tiltVisible = PlayerPrefs.GetInt("TiltVisible", 1) != 0)).Value; } }
        /// <summary>
        /// Stores 1 or 0 and flushes to disk right away, so every toggle click saves immediately.
        /// </summary>
        private static void SaveIndicatorVisibility(string key, bool value) { PlayerPrefs.SetInt(key, value ? 1 : 0); PlayerPrefs.Save(); }
        /// <summary>
        /// Stores the preferences kept on chart components under the keys they read back on
        /// enable: the depth panel's motion book.
        /// </summary>
        private void SaveUserPreferences() { if (depth != null) SaveIndicatorVisibility("BookDepthMotion", depth.showMotionBook); }
        /// <summary>
        /// Turns the entry/exit model on or off. Saving a copy means DecisionRuntime.Settings is
        /// not edited before DecisionRuntime.Save runs. Turning the model on also turns classic
        /// off. Any exception ends up in decisionSettingsMessage, which SetClassicModel checks and
        /// the SETTINGS STATUS tile displays.
        /// </summary>
        private void SetContextModel(bool enabled)
        {
            try
            {
                // A JSON round trip makes an independent copy. Fields that JsonUtility does not
                // serialize come back at their default values.
                DecisionSettings next = JsonUtility.FromJson<DecisionSettings>(JsonUtility.ToJson(DecisionRuntime.Settings));
                next.Enabled = enabled;
                DecisionRuntime.Save(next);
                // Classic is turned off only after the save succeeds. Turning the context model
                // off never turns classic back on, so both can be off.
                if (enabled) { classicVisible = false; SaveIndicatorVisibility("ClassicIndicatorsVisible", false); }
                decisionSettingsMessage = null;
            }
            catch (Exception e) { decisionSettingsMessage = e.Message; }
        }

        /// <summary>
        /// The two models are mutually exclusive. Turning classic on first turns the context model
        /// off and stops if that failed, so classic is never left on next to an enabled context
        /// model. Turning classic off leaves the context model unchanged.
        /// </summary>
        private void SetClassicModel(bool enabled)
        {
            if (enabled)
            {
                SetContextModel(false);
                // The message cannot be stale here, because SetContextModel sets it to null on
                // success.
                if (decisionSettingsMessage != null) return;
            }
            classicVisible = enabled;
            SaveIndicatorVisibility("ClassicIndicatorsVisible", enabled);
        }

        private void OpenContextSettings()
        {
            showDecisionSettings = true; decisionModalOpen = true;
            // The draft is a JSON copy, so editing decisionDraft does not change
            // DecisionRuntime.Settings.
            decisionDraft = JsonUtility.FromJson<DecisionSettings>(JsonUtility.ToJson(DecisionRuntime.Settings));
            decisionFieldText.Clear(); decisionSettingsMessage = null;
        }
        /// <summary>
        /// Writes the changed settings to file, ends the current detector with an interrupt event,
        /// then replaces the settings and detector. Replacement happens only after the write
        /// succeeds. If any step throws, the in-memory state stays as it was and the error goes to
        /// sweepMessage.
        /// </summary>
        private void SetSweepEnabled(bool enabled)
        {
            EnsureSweep();
            var next = JsonUtility.FromJson<SweepSettings>(JsonUtility.ToJson(sweepSettings));
            next.Enabled = enabled;
            try
            {
                // Creates the settings folder first, in case it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(SweepSettingsPath));
                AtomicUserFile.Write(SweepSettingsPath, JsonUtility.ToJson(next, true));
                // The old detector is interrupted with the current exchange time and reason
                // "SETTINGS CHANGED", and the result goes to SaveSweepEvent before the detector is
                // replaced.
                SaveSweepEvent(sweep.Interrupt(ExchangeClock.UtcNowMs, "SETTINGS CHANGED"));
                sweepSettings = next;
                sweep = new SweepDetector(next);
                nextSweep = 0f;
                sweepMessage = null;
            }
            catch (Exception e) { sweepMessage = e.Message; }
        }
        private void DrawWorkspaceIndicatorsContent(Rect inner)
        {
            EnsureSweep(); EnsureConnectionStyles();
            if (indicatorDescription == null) indicatorDescription = new GUIStyle(muted) { wordWrap = true, fontSize = 12 };
            // The context model counts as visible only when classic is off and its settings are
            // enabled. Card 1 uses the same test.
            bool contextVisible = !ClassicIndicatorsVisible && DecisionRuntime.Settings.Enabled;
            bool bookMotionVisible = depth != null && depth.showMotionBook;
            // Counts all eight cards on this page, matching the "/ 8" shown. advancedEnabled
            // counts only the last four cards: tilt, sweep, book dynamics and depth motion.
            int enabledCount = (ClassicIndicatorsVisible ? 1 : 0) + (contextVisible ? 1 : 0) + (SellPressureVisible ? 1 : 0) + (GapsVisible ? 1 : 0) + (TiltVisible ? 1 : 0) + (sweepSettings.Enabled ? 1 : 0) + (BookDynamicsVisible ? 1 : 0) + (bookMotionVisible ? 1 : 0);
            int advancedEnabled = (TiltVisible ? 1 : 0) + (sweepSettings.Enabled ? 1 : 0) + (BookDynamicsVisible ? 1 : 0) + (bookMotionVisible ? 1 : 0);
            float width = Mathf.Max(520f, inner.width - 18f), gap = 16f;
            // From 1280 px wide, groups sit two per row. From 1100 px, summary tiles sit four per
            // row; below that, two per row.
            int groupsAcross = width >= 1280f ? 2 : 1; int summariesAcross = width >= 1100f ? 4 : 2;
            float groupWidth = (width - 40f - gap * (groupsAcross - 1)) / groupsAcross;
            // Two cards side by side need a group at least 680 px wide. With two groups per row,
            // that means a width of 1416 px or more.
            bool groupedInPairs = groupWidth >= 680f;
            float cardHeight = 206f;
            float groupHeight = 54f + (groupedInPairs ? cardHeight : cardHeight * 2f + 12f) + 12f;
            // Integer division gives the number of summary-tile rows: 4/4 = 1 or 4/2 = 2. Each row
            // takes 126 px.
            float sectionY = 82 + (4 / summariesAcross) * 126 + 14;
            // The extra 118 px reserves a band for the system tools group placed above the
            // controls. Traced at width 1500: groupWidth = 722, so cards pair and groupHeight =
            // 272. sectionY = 222, controlsY = 222 + 2*288 + 118 = 916, and the total height = 916
            // + 332 + 16 = 1264.
            float controlsY = sectionY + (4 / groupsAcross) * (groupHeight + gap) + 118f;
            float controlHeight = 266f;
            float controlGroupHeight = 54f + (groupedInPairs ? controlHeight : controlHeight * 2f + 12f) + 12f;
            float height = controlsY + controlGroupHeight + 16f;
            indicatorsSettingsScroll = GUI.BeginScrollView(inner, indicatorsSettingsScroll, new Rect(0f, 0f, width, Mathf.Max(inner.height - 1f, height)));
            DrawSolidRect(new Rect(0f, 0f, width, Mathf.Max(inner.height, height)), new Color(0.045f, 0.065f, 0.076f));
            GUI.Label(new Rect(22f, 12f, width - 44f, 36f), "INDICATORS", connectionTitle);
            GUI.Label(new Rect(22f, 49f, width - 44f, 24f), "Live market context — enable the tools you want to observe.", connectionCopy);
            float summaryWidth = (width - 40f - gap * (summariesAcross - 1)) / summariesAcross;
            // A decision-settings error takes priority over a sweep error, so only one is shown at
            // a time.
            string setupWarning = decisionSettingsMessage ?? sweepMessage;
            // The first tile's rect is written out in full but matches SummaryRect(0).
            DrawIndicatorSummary(new Rect(20f, 82f, summaryWidth, 110f), "layers", "ACTIVE MODEL", ClassicIndicatorsVisible ? "Classic Indicators" : contextVisible ? "Entry / Exit" : "None", "Primary trade-context model", TerminalTheme.Green);
            DrawIndicatorSummary(SummaryRect(1), "bar-chart-3", "ENABLED INDICATORS", enabledCount.ToString() + " / 8", "Enabled switches on this page", TerminalTheme.Green);
            DrawIndicatorSummary(SummaryRect(2), "settings", "ADVANCED TOOLS", advancedEnabled.ToString(), "Analysis + book tools enabled", TerminalTheme.Blue);
            DrawIndicatorSummary(SummaryRect(3), "activity", "SETTINGS STATUS", string.IsNullOrEmpty(setupWarning) ? "Ready" : "Needs attention", string.IsNullOrEmpty(setupWarning) ? "No settings errors reported" : setupWarning, string.IsNullOrEmpty(setupWarning) ? TerminalTheme.Green : TerminalTheme.Amber);
            DrawIndicatorGroup(GroupRect(0), "layers", "CORE MODELS", "Choose the primary indicator model for trade context.");
            DrawIndicatorGroup(GroupRect(1), "bar-chart-3", "CLASSIC MODEL COMPONENTS", "Core visibility controls; Sell Pressure requires the classic model.");
            DrawIndicatorGroup(GroupRect(2), "chart-line", "ADVANCED ANALYSIS", "Additional indicators for deeper market insight.");
            DrawIndicatorGroup(GroupRect(3), "book-open", "BOOK ANALYSIS", "Order book and liquidity visualizations.");
            // CardRect puts cards 2k and 2k+1 in group k. So cards 0–1 go under CORE MODELS, 2–3
            // under classic components, 4–5 under advanced and 6–7 under book analysis. Keep card
            // order and group order in step.
            DrawIndicatorCard(CardRect(0), "CLASSIC INDICATORS", "The default three-indicator model: Dump Rebound, Sell Pressure and Dump Quality. During a trade it retains the previous exit/rebound-quality behavior. Enabling it replaces ENTRY / EXIT + Confidence.", ClassicIndicatorsVisible, SetClassicModel);
            DrawIndicatorCard(CardRect(1), "ENTRY / EXIT + CONFIDENCE", "Alternative model: entry context before a trade, exit context in a position, plus Rebound Confidence. Enabling it replaces the classic model. No automatic orders.", !ClassicIndicatorsVisible && DecisionRuntime.Settings.Enabled, SetContextModel, OpenContextSettings);
            // The lambda updates the cached field before saving, so the getter returns the new
            // value on the next frame.
            DrawIndicatorCard(CardRect(2), "SELL PRESSURE", "Formerly Scam Risk. The same historical dump/buyback risk metric, with a new name. It is not a live order-flow imbalance or evidence of manipulation. Shown within the classic model.", SellPressureVisible, v => { sellPressureVisible = v; SaveIndicatorVisibility("SellPressureVisible", v); });
            DrawIndicatorCard(CardRect(3), "GAPS", "Shows gaps and discontinuities in chart trade data. This switch controls the sidebar indicator; data-quality checks continue to run.", GapsVisible, v => { gapsVisible = v; SaveIndicatorVisibility("GapsVisible", v); });
            DrawIndicatorCard(CardRect(4), "TILT", "Shows the existing trading-discipline / tilt indicator. It can be displayed with either indicator model. This switch changes visibility only.", TiltVisible, v => { tiltVisible = v; SaveIndicatorVisibility("TiltVisible", v); });
            DrawIndicatorCard(CardRect(5), "SWEEP DETECTOR", "Observes liquidity pull, sell burst, a local-low break, absorption and reclaim on the active coin. Saves event metrics for analysis; no automatic trading.", sweepSettings.Enabled, SetSweepEnabled, OpenSweepPanel);
            DrawIndicatorCard(CardRect(6), "BOOK DYNAMICS", "Two lines over 15 seconds: FLOW shows aggressive buy/sell balance; BOOK shows liquidity within ±0.5%. Flow: 1 s window, EMA 1.2 s. Book: EMA 0.4 s.", BookDynamicsVisible, v => { bookDynamicsVisible = v; SaveIndicatorVisibility("BookDynamicsVisible", v); });
            // Depth motion is stored on the depth component, not in a PlayerPrefs key. Switching
            // it also sets depth.enabled and saves through SaveUserPreferences.
            DrawIndicatorCard(CardRect(7), "BOOK DEPTH MOTION", "Shows changes in liquidity across the near, middle and far depth bands. Added volume is brighter; removed volume leaves a fading outline. OFF restores the previous book view.", depth != null && depth.showMotionBook, v => { if (depth == null) return; depth.showMotionBook = v; depth.enabled = true; SaveUserPreferences(); });
            // Fills the 118 px band reserved above controlsY: a 106 px card plus a 12 px gap.
            Rect systemGroup = new Rect(20f, controlsY - 118f, width - 40f, 106f);
            DrawIndicatorGroup(systemGroup, "wrench", "SYSTEM TOOLS", "Performance testing and diagnostics.");
            DrawIndicatorIcon(new Rect(systemGroup.x + 10f, systemGroup.y + 57f, 44f, 44f), "gauge", TerminalTheme.Blue);
            // The 320 px taken off the width keeps the text clear of the 206 px button at the
            // right.
            GUI.Label(new Rect(systemGroup.x + 64f, systemGroup.y + 59f, systemGroup.width - 320f, 20f), "PERFORMANCE", header);
            GUI.Label(new Rect(systemGroup.x + 64f, systemGroup.y + 81f, systemGroup.width - 320f, 22f), "Open the existing performance test and feed capacity diagnostics.", muted);
            if (IndicatorIconButton(new Rect(systemGroup.xMax - 222f, systemGroup.y + 59f, 206f, 34f), "bar-chart-3", "PERFORMANCE TEST")) ShowPerformanceTest();

            Rect controls = new Rect(20f, controlsY, width - 40f, controlGroupHeight);
            DrawIndicatorGroup(controls, "settings", "CHART & TRADING CONTROLS", "Chart presentation and manual trading controls.");
            // Uses the same groupedInPairs test as the indicator cards, so the two control cards
            // sit side by side or stack at the same widths.
            float controlWidth = groupedInPairs ? (controls.width - 44f) / 2f : controls.width - 32f;
            DrawTradeDotSizeCard(new Rect(controls.x + 16f, controls.y + 54f, controlWidth, controlHeight));
            DrawSmartTradeButtonSettings(new Rect(controls.x + 16f + (groupedInPairs ? controlWidth + 12f : 0f), controls.y + 54f + (groupedInPairs ? 0f : controlHeight + 12f), controlWidth, controlHeight));
            GUI.EndScrollView();

            // The local functions below capture the layout values computed above, so their rects
            // always agree with the scroll height. For example, with two tiles per row,
            // SummaryRect(3) is in column 1 at y = 208.
            Rect SummaryRect(int index)
            {
                return new Rect(20f + (index % summariesAcross) * (summaryWidth + gap), 82f + (index / summariesAcross) * 126f, summaryWidth, 110f);
            }

            Rect GroupRect(int index)
            {
                // Groups fill row by row. With one group per row, group 3 sits at sectionY + 3 *
                // (groupHeight + 16).
                return new Rect(20f + (index % groupsAcross) * (groupWidth + gap), sectionY + (index / groupsAcross) * (groupHeight + gap), groupWidth, groupHeight);
            }

            Rect CardRect(int index)
            {
                Rect group = GroupRect(index / 2);
                int slot = index % 2;
                // Paired cards split the group's inner width around a 12 px gap. In a 722 px
                // group, each card is 339 px wide, and the second starts 351 px after the first.
                // Unpaired cards stack 218 px apart.
                float cardWidth = groupedInPairs ? (groupWidth - 44f) / 2f : groupWidth - 32f;
                return groupedInPairs
                    ? new Rect(group.x + 16f + slot * (cardWidth + 12f), group.y + 54f, cardWidth, cardHeight)
                    : new Rect(group.x + 16f, group.y + 54f + slot * (cardHeight + 12f), cardWidth, cardHeight);
            }
        }
    }
}
