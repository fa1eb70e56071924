/*
 * Draws a modal IMGUI overlay that shows how often signal conditions fire per hour, as either a
 * 7-row weekday profile or a 14-row day history of 24 hourly cells each. Draw is called every GUI
 * event while IsOpen is true. It reads the live rate, the map and the settings from
 * MarketActivityClient.Instance. Clicks on its buttons call back into that client through Select.
 * Static fields keep the selected cell, the view mode and the scroll position between frames. Open
 * and Close switch the overlay, and BlocksInput lets other input code ignore clicks meant for it.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TickTerminalBench
{
    public static class MarketActivityWindow
    {
        /// <summary>
        /// Starts at -10 so BlocksInput is false before the first close. frameCount can never be at
        /// or below -9.
        /// </summary>
        static int closedFrame = -10;
        /// <summary>
        /// Index into the current cells array, row times 24 plus hour, or -1 for no selection. It
        /// is reset on every mode, weeks or timezone change, so an index never carries over to a
        /// different layout.
        /// </summary>
        static int selected = -1;
        static bool history;
        static Vector2 gridScroll;
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Stays true on the frame the window closed and on the one after it. This stops the
        /// closing click from reaching the terminal underneath.
        /// </summary>
        public static bool BlocksInput => IsOpen || Time.frameCount <= closedFrame + 1;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { IsOpen = false; closedFrame = -10; selected = -1; history = false; title = null; }
        /// <summary>
        /// Clears keyboard focus so no text field keeps typing behind the overlay, and asks the
        /// client, if present, to reload the map.
        /// </summary>
        public static void Open() { IsOpen = true; selected = -1; GUI.FocusControl(null); MarketActivityClient.Instance?.RefreshMap(); }
        public static void Close() { if (IsOpen) closedFrame = Time.frameCount; IsOpen = false; }

        /// <summary>
        /// Built lazily inside Draw, because GUI.skin is only usable during a GUI call.
        /// </summary>
        static GUIStyle title, body, small, cellText, button;
        public static void Draw(float screenWidth, float screenHeight)
        {
            if (!IsOpen) return;
            if (title == null)
            {
                title = Style(23, TerminalTheme.Text); title.fontStyle = FontStyle.Bold;
                body = Style(14, TerminalTheme.Text); small = Style(12, TerminalTheme.Muted); cellText = Style(12, TerminalTheme.Text);
                cellText.alignment = TextAnchor.MiddleCenter;
                button = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            }
            Fill(new Rect(0, 0, screenWidth, screenHeight), new Color(0f, 0f, 0f, .72f));
            // Caps the window at 1120×720 and keeps at least 12 px of margin on each side on
            // smaller screens.
            float w = Mathf.Min(1120, screenWidth - 24), h = Mathf.Min(720, screenHeight - 24);
            Rect r = new Rect((screenWidth - w) / 2, (screenHeight - h) / 2, w, h);
            Fill(r, TerminalTheme.Background); GUI.BeginGroup(r);
            Label(24, 18, w - 100, 32, "Market Activity", title);
            Rect close = new Rect(w - 58, 12, 38, 38);
            // Closes on MouseDown as well as through GUI.Button, which reports its click on
            // MouseUp, so one press is enough.
            bool pressed = Event.current.type == EventType.MouseDown && Event.current.button == 0 && close.Contains(Event.current.mousePosition);
            // EndGroup before returning keeps BeginGroup balanced. Releasing hotControl and using
            // the event stops the click from reaching controls drawn later.
            if (GUI.Button(close, new GUIContent("×", "Close heatmap"), button) || pressed) { Close(); GUIUtility.hotControl = 0; Event.current.Use(); GUI.EndGroup(); return; }
            Label(24, 54, w - 48, 22, "LYNX BASE v3  ·  Bybit USDT perpetual  ·  Срабатывания условий / час", small);

            MarketActivityClient client = MarketActivityClient.Instance;
            if (client == null) { Label(24, 100, w - 48, 30, "Подключение к сервису активности…", body); GUI.EndGroup(); return; }
            ActivityLive live = client.Live;
            // The live rate is shown only when the client reports fresh data and at least 60 s of
            // observation. Otherwise a dash is shown.
            string rate = client.Fresh && live.observedSeconds >= 60 ? live.perHour.ToString("0.0") + "/h" : "—";
            Fill(new Rect(24, 88, w - 48, 62), TerminalTheme.Panel);
            Label(38, 96, 235, 24, "Сейчас  " + rate + "   ·   " + client.Status, body);
            Label(38, 122, w - 80, 20, "Наблюдение за час: " + (live.coverage*100).ToString("0") + "%  ·  " + live.tracked + " символов  ·  " + (live.updated>0 ? "обновлено " + Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds()-live.updated) + " с назад" : "ожидаем данные"), small);
            ActivityMap map = client.Map;
            // The usual range for this hour comes from the weekly cell flagged current and needs
            // at least 4 samples.
            ActivityCell current = map?.weekly?.FirstOrDefault(c => c.current);
            Label(300, 96, w - 345, 24, current != null && current.samples >= 4 ? "Обычно в этот час: " + current.q25.ToString("0") + "–" + current.q75.ToString("0") + "/h" : "Обычно в этот час: пока недостаточно истории", small);
            if (GUI.Button(new Rect(24, 164, 140, 30), history ? "План недели" : "● План недели", button)) { history = false; selected = -1; }
            if (GUI.Button(new Rect(170, 164, 125, 30), history ? "● История" : "История", button)) { history = true; selected = -1; }
            // Creates buttons for 4, 8 and 12 weeks. Choosing one keeps the current timezone.
            for (int i = 0; i < 3; i++) { int n = (i+1)*4; if (GUI.Button(new Rect(w-420+i*70, 164, 64, 30), (client.Weeks==n?"● ":"") + n + " нед", button)) { client.Select(n, client.Timezone); selected = -1; } }
            // Toggles between UTC and Europe/Moscow and keeps the week count.
            if (GUI.Button(new Rect(w-202, 164, 178, 30), client.Timezone=="UTC"?"UTC ▾":"Москва · UTC+3 ▾", button)) { client.Select(client.Weeks, client.Timezone=="UTC"?"Europe/Moscow":"UTC"); selected = -1; }
            // Row height fills the grid but never drops below 24 px for weekly rows or 18 px for
            // history rows. When the rows overflow, 16 px is reserved for the scrollbar. At
            // 1120×720 the grid is 268 px, so weekly rows are 38.3 px, nothing overflows, and
            // cellW is (1120−94−24)/24 = 41.75.
            const float top = 231; float rowH = Mathf.Max(history ? 18 : 24, Mathf.Max(120, h-452) / (history ? 14 : 7)); float left = 94; float cellW = (w-left-24-(rowH*(history?14:7)>Mathf.Max(120,h-452)?16:0))/24;
            float gridH = Mathf.Max(120, h-452);
            ActivityCell[] cells = history ? map?.history : map?.weekly;
            // Hour headers sit at left+x·cellW in window space. Cells use left−24 because the
            // scroll view itself starts at x=24, so both line up.
            for (int x=0;x<24;x++) Label(left+x*cellW, 208, cellW, 20, x.ToString("00"), cellText);
            string[] weekday = new[]{"Пн","Вт","Ср","Чт","Пт","Сб","Вс"};
            int visibleRows = history ? 14 : 7;
            gridScroll = GUI.BeginScrollView(new Rect(24, top, w-48, gridH), gridScroll, new Rect(0,0,w-48-(rowH*visibleRows>gridH?16:0), rowH*visibleRows));
            for (int y=0;y<visibleRows;y++)
            {
                // In history mode each row is labelled from the date of its first cell with the
                // first five characters removed. A missing row shows a dash.
                string rowLabel = history ? cells != null && cells.Length>y*24 ? cells[y*24].date.Substring(5) : "—" : weekday[y];
                Label(0, y*rowH, 64, rowH, rowLabel, cellText);
                for (int x=0;x<24;x++)
                {
                    // Cells are row-major, so row 2, hour 5 is index 53. A short or null array
                    // leaves the cell empty.
                    int index=y*24+x; ActivityCell cell = cells != null && cells.Length > index ? cells[index] : null;
                    Rect cellRect = new Rect(left-24+x*cellW+1, y*rowH+1, cellW-3, rowH-3);
                    Fill(cellRect, cell!=null && cell.available ? Heat(cell.mean) : TerminalTheme.PanelDark);
                    if (cell==null || !cell.available) Label(cellRect.x, cellRect.y, cellRect.width, cellRect.height, "—", cellText);
                    else if (!history) Label(cellRect.x, cellRect.y, cellRect.width, cellRect.height, cell.mean.ToString("0"), cellText);
                    if (cell != null && cell.partial && cell.available) Fill(new Rect(cellRect.x+2, cellRect.yMax-3, cellRect.width-4, 1), TerminalTheme.Muted);
                    if (cell!=null && cell.current) Border(cellRect, TerminalTheme.Text);
                    if (selected==index) Border(new Rect(cellRect.x-1, cellRect.y-1, cellRect.width+2, cellRect.height+2), TerminalTheme.Amber);
                    // Mouse coordinates here are already in scroll content space. Using the event
                    // keeps the trailing full-window consume from being the only handler.
                    if (Event.current.type==EventType.MouseDown && cellRect.Contains(Event.current.mousePosition)) { selected=index; Event.current.Use(); }
                }
            }
            GUI.EndScrollView();
            float panelY=top+gridH+12; Fill(new Rect(24,panelY,w-48,93),TerminalTheme.Panel);
            // Bounds-checks the selection against whichever array is shown now.
            ActivityCell chosen = selected>=0 && cells!=null && selected<cells.Length ? cells[selected] : null;
            string summary = "Выберите час для подробной статистики.";
            string detail = "Сбор идёт на сервере круглосуточно, даже когда терминал закрыт.";
            if (chosen!=null)
            {
                summary = (history ? chosen.date : weekday[chosen.row]) + "  " + chosen.hour.ToString("00") + ":00" + (chosen.available ? "  ·  " + (history ? "Событий: " + chosen.events + "  ·  Символов: " + chosen.uniqueSymbols : "Среднее " + chosen.mean.ToString("0.0") + "/h  ·  Медиана " + chosen.median.ToString("0.0") + "  ·  Разброс " + chosen.q25.ToString("0.0") + "–" + chosen.q75.ToString("0.0")) : "  ·  Нет достаточных наблюдений");
                // Weekly confidence text depends on sample count: below 4 there is too little
                // history, below 8 the estimate is preliminary, and from 8 up it is history-based.
                detail = history ? "Покрытие: " + (chosen.coverage*100).ToString("0") + "%" + (chosen.partial ? "  ·  Неполный час, исключён из плана недели" : "") : "Активно в " + chosen.activeSamples + " из " + chosen.samples + " наблюдений  ·  " + (chosen.samples < 4 ? "Недостаточно истории" : chosen.samples < 8 ? "Предварительная оценка" : "Оценка по истории, не прогноз") + "  ·  Покрытие " + (chosen.coverage*100).ToString("0") + "%";
            }
            // The today chart appears only when no cell is chosen and the window is at least 1000
            // px wide. The text labels give up 320 px to make room for it.
            bool wideFinder=chosen==null && w>=1000;
            Label(38,panelY+10,w-76-(wideFinder?320:0),24,summary,body);Label(38,panelY+40,w-76-(wideFinder?320:0),24,detail,small);
            string trend = chosen != null && !history && chosen.values != null && chosen.values.Length > 0 ? "По неделям: " + string.Join(" · ", chosen.values.Select((v,i) => (chosen.dates.Length > i ? chosen.dates[i].Substring(5) + ": " : "") + v.ToString("0"))) : client.Status == "Warming" ? "Прогрев базового профиля: требуется до 60 минут истории цен после запуска сервиса." : "Базовый профиль фиксирован. Персональные настройки детектора не изменяют эту историю.";
            Label(38,panelY+65,w-76-(wideFinder?320:0),22,trend,small);
            if (wideFinder) DrawToday(new Rect(w-338,panelY+10,300,67), map);
            // The legend swatches use the lower bound of each Heat band, so their colours match
            // the grid exactly.
            float hintY = panelY + 106;string[] bins={"0–2","3–11","12–29","30–59","60+"};float[] bv={0,3,12,30,60};for(int i=0;i<5;i++){Fill(new Rect(24+i*91,hintY+3,16,12),Heat(bv[i]));Label(46+i*91,hintY,65,20,bins[i],small);}
            Label(490,hintY,w-514,20,"— нет данных    ·    подчёркнуто: неполные данные",small);
            string status = client.MapError.Length > 0 ? client.MapError : (client.MapLoading && map == null ? "Загрузка истории…" : "Условия профиля: падение 1% / 100с, MA 20с, Low до 15м доступной истории, оборот ≥ 0.5M. Повтор через 60с.");
            Label(24,hintY+26,w-48,22,status,small);Label(24,hintY+50,w-48,22,"Окна для планирования появятся после проверки устойчивости на новых неделях.   Esc — закрыть",small);
            GUI.EndGroup();
            // Swallows any remaining mouse and scroll events so the modal overlay lets nothing
            // through.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
        }
        static GUIStyle Style(int size, Color color) => new GUIStyle(GUI.skin.label) { fontSize = size, clipping = TextClipping.Clip, normal = { textColor = color } };
        /// <summary>
        /// Plots the last 24 history cells as the most recent day. For each hour it draws the
        /// weekly q25–q75 band for that date's weekday where there are at least 4 samples, then a
        /// line through the actual means.
        /// </summary>
        static void DrawToday(Rect rect, ActivityMap map)
        {
            Label(rect.x, rect.y, rect.width, 18, "Сегодня: факт / обычный диапазон", small); if (map == null || map.history == null || map.history.Length < 24) return;
            // Shifts DayOfWeek so Monday maps to row 0 and Sunday to 6. The vertical scale is at
            // least 60/h: a mean of 30 on that scale sits 22 of the 44 px above the bottom.
            var days = map.history.Skip(map.history.Length - 24).ToArray();int wd=((int)DateTime.Parse(days[0].date).DayOfWeek+6)%7;float scale=Mathf.Max(60,days.Max(c=>c.mean));float cell=rect.width/24;float by=rect.yMax;Vector2?last=null;
            // Unavailable or partial hours reset last, which breaks the line instead of bridging
            // the gap. Each segment is drawn as a 1.5 px bar rotated around the previous point,
            // and the saved matrix is restored afterwards.
            for(int i=0;i<24;i++){float x=rect.x+(i+.5f)*cell;ActivityCell b=map.weekly!=null&&map.weekly.Length>wd*24+i?map.weekly[wd*24+i]:null;if(b!=null&&b.samples>=4)Fill(new Rect(x-cell*.45f,by-Mathf.Min(1,b.q75/scale)*44,cell*.9f,Mathf.Max(1,(Mathf.Min(1,b.q75/scale)-Mathf.Min(1,b.q25/scale))*44)),TerminalTheme.Rgb(53,64,70,1));ActivityCell a=days[i];if(!a.available||a.partial){last=null;continue;}Vector2 p=new Vector2(x,by-a.mean/scale*44);if(last!=null){Vector2 d=p-last.Value;var m=GUI.matrix;GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y,d.x)*57.29578f,last.Value);Fill(new Rect(last.Value.x,last.Value.y,d.magnitude,1.5f),TerminalTheme.BuyTick);GUI.matrix=m;}Fill(new Rect(p.x-1,p.y-1,3,3),TerminalTheme.BuyTick);last=p;}
        }
        static void Label(float x, float y, float w, float h, string text, GUIStyle style) => GUI.Label(new Rect(x,y,w,h), text, style);
        /// <summary>
        /// Tints the white texture through GUI.color and restores the previous colour so later
        /// drawing is unaffected.
        /// </summary>
        static void Fill(Rect r, Color c) { var old=GUI.color; GUI.color=c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color=old; }
        /// <summary>
        /// Draws four 1 px edges inside the rect.
        /// </summary>
        static void Border(Rect r, Color c) { Fill(new Rect(r.x,r.y,r.width,1),c);Fill(new Rect(r.x,r.yMax-1,r.width,1),c);Fill(new Rect(r.x,r.y,1,r.height),c);Fill(new Rect(r.xMax-1,r.y,1,r.height),c); }
        /// <summary>
        /// Bands are 60+, 30–59, 12–29, 3–11 and below 3. For example, a rate of 45 falls in the 30
        /// band.
        /// </summary>
        static Color Heat(float rate) => rate >= 60 ? TerminalTheme.Rgb(153,107,37) : rate >= 30 ? TerminalTheme.Rgb(31,118,132) : rate >= 12 ? TerminalTheme.Rgb(25,88,99) : rate >= 3 ? TerminalTheme.Rgb(24,61,67) : TerminalTheme.Rgb(34,41,46);
    }
}
