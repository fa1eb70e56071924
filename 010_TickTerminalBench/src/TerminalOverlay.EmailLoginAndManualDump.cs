/*
 * Draws several IMGUI panels for the overlay and keeps the small pieces of state behind them. The
 * license-limit prompt is opened by ShowOrderLicenseUpgrade and drawn every frame while the static
 * LicenseUpgradeBlocksInput flag is set. The email sign-in screen moves between an email step and
 * a code step, and ResetLoginCodeStep and ApplyLoginCodeDelivery switch between them. The legacy
 * strategy review captures saved files once into legacyReviewFiles and redraws from that array.
 * Manual price-drop measurements are stored per symbol in manualDumps, created by
 * ToggleManualDumpAtPointer and advanced by UpdateManualDump. The file also finds and starts an
 * installed launcher and lazily binds a market router component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench {
	public sealed partial class TerminalOverlay : MonoBehaviour  {
        
        /// <summary>
        /// Lays out one tab per mode, all the same width, inset 12 px on each side. The tab index
        /// is cast straight to TradeDotSizingMode, so the order of the modes array must match the
        /// enum's integer values. A tab is shown active when its index equals the chart's current
        /// mode.
        /// </summary>
        private void DrawTradeDotSizeCard(Rect r) {
            DrawIndicatorCardSurface(r, "CHART · TRADE DOT SIZE",
                "Choose how trade volume affects the size of chart dots. Relative volume uses a smoothed average of available trades, up to 15 minutes.", true, "chart-line");
            string[] modes = { "Large", "Volume", "Relative · 15 min" };
            float gap = 4f;
            // Example: a card 300 px wide gives (300 - 24 - 8) / 3 ≈ 89.3 px per tab, with the row
            // placed 54 px above the card's bottom edge.
            float w = (r.width - 24f - gap * (modes.Length - 1)) / modes.Length, y = r.yMax - 54f;
            for (int i = 0; i < modes.Length; i++) {
                bool current = chart != null && (int)chart.TradeDotSizing == i;
                Rect tabRect = new Rect(r.x + 12f + i * (w + gap), y, w, 34f);
                // Without a chart the tabs still draw, but a click changes nothing.
                if (GUI.Button(tabRect, modes[i], current ? tabActive : tabInactive) && chart != null)
                    chart.SetTradeDotSizingMode((TradeDotSizingMode)i, true);
            }
        }
        
        /// <summary>
        /// Returns false when no launcher is found and true once the process has been started.
        /// Exceptions from Process.Start are not caught here and reach the caller.
        /// </summary>
        private static bool OpenLynxLauncher() {
            // The environment variable takes priority. When it is unset, the root is the folder
            // one level above Unity's data folder.
            string terminalRoot = Environment.GetEnvironmentVariable("LYNX_INSTALL_ROOT");
            if (terminalRoot == null)
                terminalRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            string programsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            string launcher = FindLynxLauncher(terminalRoot, programsRoot);
            if (launcher == null) return false;
            string workingDirectory = Path.GetDirectoryName(launcher);
            // Runs the executable directly rather than through the shell, with the launcher's own
            // folder as the working directory.
            Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = workingDirectory, UseShellExecute = false });
            return true;
        }
        
        /// <summary>
        /// Checks two candidate roots in order: first the parent folder of terminalRoot, then a
        /// fixed subfolder under programsRoot. A root counts only when its marker file and the
        /// executable beside it both exist, and the first match wins. A null or empty argument just
        /// removes that candidate. Example: terminalRoot C:\Apps\Terminal means C:\Apps is checked
        /// first.
        /// </summary>
        internal static string FindLynxLauncher(string terminalRoot, string programsRoot) {
            string installationRoot = string.IsNullOrEmpty(terminalRoot) ? null : Directory.GetParent(terminalRoot)?.FullName;
            string standardRoot = string.IsNullOrEmpty(programsRoot) ? null : Path.Combine(programsRoot, "Lynx Launcher");
            foreach (string root in new[] { installationRoot, standardRoot }) {
                if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "lynx-launcher.v1"))) continue;
                string launcher = Path.Combine(root, "Lynx.exe");
                if (File.Exists(launcher)) return launcher;
            }
            return null;
        }
        
        /// <summary>
        /// Clears the files, scroll position and notice before reloading, so a previous review
        /// never appears against this tab's trading context.
        /// </summary>
        private void BeginLegacyStrategyReview(ChartTabContext tab, TerminalExchangeSessions root) {
            showLegacyStrategyReview = true;
            legacyReviewScroll = Vector2.zero;
            legacyReviewFiles = Array.Empty<LegacyStrategyFileReview>();
            legacyReviewContext = tab.Trading;
            legacyReviewNotice = null;
            ReloadLegacyStrategyReview(root);
        }
        
        /// <summary>
        /// On success it replaces the file list and sets the fixed disclaimer. On any failure only
        /// the notice changes, to the exception's message, and the earlier file list stays in
        /// place.
        /// </summary>
        private void ReloadLegacyStrategyReview(TerminalExchangeSessions root) {
            try {
                // Throwing here sends a missing context through the same catch, so its text
                // appears as the notice.
                if (!legacyReviewContext.HasValue)
                    throw new InvalidOperationException("Bind the original real account first. Saved simulation defaults are not native strategy IDs.");
                // Each captured source is parsed by LegacyStrategyReview.Read, and the result is
                // stored as an array that every later draw pass reuses.
                legacyReviewFiles = root.CaptureLegacyReviewSources(legacyReviewContext.Value).Select(LegacyStrategyReview.Read).ToArray();
                legacyReviewNotice = "Saved snapshot only. Actual exchange status is unverified. Common mode does not import or resume these records.";
            } catch (Exception exception) { legacyReviewNotice = exception.Message; }
        }
        
        /// <summary>
        /// Draws the review in a fixed column 436 px wide that starts at y 108. "Back to account"
        /// hides the review and returns before anything else is drawn in that frame.
        /// </summary>
        private void DrawLegacyStrategyReview(float x, TerminalExchangeSessions root) {
            if (GUI.Button(new Rect(x + 12f, 108f, 130f, 24f), "Back to account", panel)) { showLegacyStrategyReview = false; return; }
            // This is false when there is no context or when root reports the context is no longer
            // current. In that case Reload is disabled and a historical-snapshot line is added
            // before the notice.
            bool current = legacyReviewContext.HasValue && root.LegacyReviewContextCurrent(legacyReviewContext.Value);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && current;
            if (GUI.Button(new Rect(x + 148f, 108f, 144f, 24f), "Reload saved files", panel)) ReloadLegacyStrategyReview(root);
            // Restores the earlier enabled state straight away, so only the Reload button is
            // affected.
            GUI.enabled = wasEnabled;
            if (GUI.Button(new Rect(x + 300f, 108f, 148f, 24f), "Copy review report", panel))
                GUIUtility.systemCopyBuffer = LegacyStrategyReview.Report(legacyReviewFiles);
            GUIStyle wrapped = new GUIStyle(muted) { wordWrap = true };
            GUI.Label(new Rect(x + 12f, 138f, 436f, 76f),
                (current ? "" : "Original account changed/unavailable; this is a historical saved snapshot.\n") + legacyReviewNotice,
                wrapped);
            string report = LegacyStrategyReview.Report(legacyReviewFiles);
            // Height is measured at 390 px, the same width the report label uses inside the scroll
            // view.
            float reportHeight = wrapped.CalcHeight(new GUIContent(report), 390f);
            legacyReviewScroll = GUI.BeginScrollView(new Rect(x + 12f, 218f, 436f, 334f), legacyReviewScroll,
                new Rect(0, 0, 414f, Math.Max(334f, reportHeight + legacyReviewFiles.Count * 32f)));
            float rowY = 0f;
            foreach (LegacyStrategyFileReview review in legacyReviewFiles) {
                if (GUI.Button(new Rect(0f, rowY, 390f, 24f),
                    "Open preserved folder / " + review.Source.Kind.ToString(), panel)) {
                    // Opens the folder that holds the saved file as a file URI, with a trailing
                    // separator added. Nothing happens if the folder no longer exists.
                    string folder = Path.GetDirectoryName(review.Source.Path);
                    if (Directory.Exists(folder))
                        Application.OpenURL(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri);
                }
                rowY += 32f;
            }
            GUI.Label(new Rect(0f, rowY, 390f, reportHeight), report, wrapped);
            GUI.EndScrollView();
        }

		/// <summary>
		/// A static flag shared by every instance. While it is true the prompt is drawn and
		/// swallows mouse and wheel events.
		/// </summary>
		public static bool LicenseUpgradeBlocksInput { get; private set; }
		
		internal void CloseOrderLicenseUpgrade() { LicenseUpgradeBlocksInput = false; }
		
		/// <summary>
		/// Opens the prompt only when a trade exists and reports that the order is over the limit;
		/// otherwise no state changes. Example: margin 250 at leverage 20 is stored as 5000 USDT
		/// and shown against the license limit.
		/// </summary>
		internal void ShowOrderLicenseUpgrade(float margin, int leverage) {
			if (trade == null || !trade.ExceedsOrderLicenseLimit(margin, leverage, licenseClient)) return;
			// Casting margin to double first makes the multiplication run in double precision.
			upgradeRequestedNotional = (double)margin * leverage;
			upgradeOrderLimit = licenseClient.MaxOrderNotionalUsd;
			upgradeLinkError = null;
			upgradeMessageScroll = Vector2.zero;
			LicenseUpgradeBlocksInput = true;
		}
		
		/// <summary>
		/// Draws a dimmed full-screen backdrop and a centred panel of at most 520×300, shrunk to
		/// keep 12 px margins on small screens. Example: a width of 400 gives a 376 px panel
		/// starting at x 12.
		/// </summary>
		private void DrawOrderLicenseUpgrade(float width, float height) {
			if (!LicenseUpgradeBlocksInput) return;
			DrawSolidRect(new Rect(0, 0, width, height), new Color(0f, 0f, 0f, 0.76f));
			float panelWidth = Mathf.Min(520f, width - 24f), panelHeight = Mathf.Min(300f, height - 24f);
			Rect panelRect = new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
			GUI.Box(panelRect, GUIContent.none, panelStatic);
			DrawSolidRect(new Rect(panelRect.x, panelRect.y, panelRect.width, 3f), TerminalTheme.Red);
			GUI.Label(new Rect(panelRect.x + 22f, panelRect.y + 18f, panelWidth - 72f, 28f), "ORDER LIMIT REACHED", header);
			// The close button, like Back, only clears the flag. The working order is not touched.
			if (GUI.Button(new Rect(panelRect.xMax - 42f, panelRect.y + 12f, 28f, 28f), "X", panel)) LicenseUpgradeBlocksInput = false;
			GUIStyle wrapped = new GUIStyle(label) { wordWrap = true };
			string message = "Your current license allows orders up to " + upgradeOrderLimit.ToString("0.##", CultureInfo.InvariantCulture) +
				" USDT.\n\nRequested: " + upgradeRequestedNotional.ToString("0.##", CultureInfo.InvariantCulture) +
				" USDT (margin x leverage).\n\nChoose a smaller order or purchase a license upgrade for a higher limit. Your working order size has not changed.";
			Rect messageRect = new Rect(panelRect.x + 22f, panelRect.y + 58f, panelWidth - 44f, panelHeight - 124f);
			// 18 px is kept free for the vertical scrollbar, both when measuring and when drawing
			// the message.
			float contentHeight = wrapped.CalcHeight(new GUIContent(message), messageRect.width - 18f);
			upgradeMessageScroll = GUI.BeginScrollView(messageRect, upgradeMessageScroll, new Rect(0f, 0f, messageRect.width - 18f, contentHeight));
			GUI.Label(new Rect(0f, 0f, messageRect.width - 18f, contentHeight), message, wrapped);
			GUI.EndScrollView();
			if (!string.IsNullOrEmpty(upgradeLinkError)) GUI.Label(new Rect(panelRect.x + 22f, panelRect.yMax - 83f, panelWidth - 44f, 24f), upgradeLinkError, muted);
			float gap = 10f, buttonWidth = (panelWidth - 44f - gap) * 0.5f;
			Rect backRect = new Rect(panelRect.x + 22f, panelRect.yMax - 54f, buttonWidth, 32f);
			if (GUI.Button(backRect, "BACK TO SETTINGS", panel)) LicenseUpgradeBlocksInput = false;
			Rect plansRect = new Rect(panelRect.x + 22f + buttonWidth + gap, panelRect.yMax - 54f, buttonWidth, 32f);
			if (GUI.Button(plansRect, "VIEW PLANS", tabActive)) {
				// If the browser cannot be opened, a fallback line appears above the buttons and
				// the prompt stays open.
				try { OpenLicensePlans(LicensePlansUrl); }
				catch (Exception) { upgradeLinkError = "Could not open browser. Visit plans.example/pricing"; }
			}
			// Consumes mouse and wheel events after the panel's own buttons have handled them, so
			// controls processed later in the frame do not receive them.
			if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp || Event.current.type == EventType.ScrollWheel) Event.current.Use();
		}
		
		/// <summary>
		/// Builds all login styles together on the first call; a non-null loginTitle marks them as
		/// already built. GUI.skin can only be read during OnGUI, so this is called from the draw
		/// method.
		/// </summary>
		private void EnsureLoginStyles() {
			if (loginTitle != null) return;
			loginTitle = new GUIStyle(header) { fontSize = 24, wordWrap = true }; loginTitle.normal.textColor = Color.white;
			loginCopy = new GUIStyle(label) { fontSize = 14, wordWrap = true }; loginCopy.normal.textColor = new Color(0.6f, 0.7f, 0.77f);
			loginField = new GUIStyle(GUI.skin.textField) { fontSize = 16, padding = new RectOffset(12, 12, 8, 8), alignment = TextAnchor.MiddleLeft, wordWrap = false };
			// The placeholder copies the field's font and padding but has no background, so its
			// text lines up over an empty field.
			loginPlaceholder = new GUIStyle(loginField); loginPlaceholder.normal.background = null; loginPlaceholder.normal.textColor = loginCopy.normal.textColor;
			loginButton = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }; loginButton.normal.textColor = Color.white;
			loginLink = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft }; loginLink.normal.textColor = new Color(0f, 0.73f, 1f);
			loginBrand = new GUIStyle(loginTitle) { fontSize = 20, alignment = TextAnchor.MiddleLeft };
			loginSmall = new GUIStyle(loginCopy) { fontSize = 10 };
			loginLogo = Resources.Load<Texture2D>("Brand/LynxIcon");
		}
		
		/// <summary>
		/// Returns to the email step and clears the code, the dev code and the status text.
		/// </summary>
		private void ResetLoginCodeStep() {
			loginCodeSent = false;
			authCodeText = authDevCodeText = authFlowStatusText = string.Empty;
		}
		
		/// <summary>
		/// A failed delivery leaves the user on the email step. A successful one locks in the
		/// address, starts a 60 s resend cooldown on real time, and asks for focus on the code
		/// field.
		/// </summary>
		private void ApplyLoginCodeDelivery(bool delivered, string email) {
			if (!delivered) return;
			loginCodeSent = true;
			loginCodeEmail = email;
			authCodeText = string.Empty;
			loginResendAt = Time.realtimeSinceStartup + 60f;
			loginFocusCode = true;
		}
		
		/// <summary>
		/// Saves the GUI matrix, colour, enabled state and depth, and restores them in finally, so
		/// an exception partway through cannot leave scaling or disabled controls behind.
		/// Everything after the background is drawn on the 440×680 virtual canvas from
		/// LoginCanvasMatrix, so the coordinates below are canvas units.
		/// </summary>
		private void DrawEmailLoginScreen(float width, float height) {
			EnsureLoginStyles();
			loginWindow.SetCompact(true);
			Matrix4x4 matrix = GUI.matrix; Color color = GUI.color; bool wasEnabled = GUI.enabled; int depth = GUI.depth;
			try {
				// A lower GUI.depth draws on top, so this screen sits above other GUI windows.
				GUI.depth = int.MinValue + 64;
				GUI.color = Color.white;
				DrawSolidRect(new Rect(0, 0, width, height), new Color(0.012f, 0.025f, 0.035f));
				GUI.matrix = LoginCanvasMatrix(width, height, matrix, out float panelWidth);
				if (loginLogo != null) GUI.DrawTexture(new Rect(24f, 28f, 32f, 32f), loginLogo, ScaleMode.ScaleToFit);
				GUI.Label(new Rect(68f, 26f, 348f, 36f), "LYNX", loginBrand);
				// Controls stay disabled while an email start, an email confirm or a license auth
				// request is running.
				bool busy = authEmailStartInFlight || authEmailConfirmInFlight || licenseClient.IsAuthInFlight;
				// While a saved session is being restored, only status text is shown and there are
				// no inputs.
				if (licenseClient.IsRecoveringSession) {
					GUI.Label(new Rect(24f, 100f, 392f, 68f), W("Welcome back to Lynx", "С возвращением в Lynx"), loginTitle);
					GUI.Label(new Rect(24f, 210f, 392f, 88f), W("Restoring your saved session…", "Восстанавливаем сохранённый вход…"), loginCopy);
					GUI.Label(new Rect(24f, 330f, 392f, 44f), W("Connecting…", "Подключение…"), loginCopy);
				} else {
				// If authEmailText no longer matches the address the code was sent to (ignoring
				// case), the screen drops back to the email step, so the code step stays tied to
				// that address.
				if (loginCodeSent && !string.Equals(authEmailText, loginCodeEmail, StringComparison.OrdinalIgnoreCase)) ResetLoginCodeStep();
				GUI.enabled = !busy;
				if (loginCodeSent && GUI.Button(new Rect(24f, 70f, 130f, 26f), W("Back", "Назад"), loginLink)) ResetLoginCodeStep();
				GUI.Label(new Rect(24f, 100f, 392f, 52f), loginCodeSent ? W("Check your email", "Проверьте почту") : W("Welcome to Lynx", "Добро пожаловать"), loginTitle);
				GUI.Label(new Rect(24f, 160f, 392f, 60f), loginCodeSent ? W("Enter the verification code sent to\n", "Введите код, отправленный на\n") + loginCodeEmail : W("Sign in or create your Lynx Account", "Войдите или создайте аккаунт Lynx"), loginCopy);
				GUI.Label(new Rect(24f, 228f, 392f, 20f), "Email", loginCopy);
				if (loginCodeSent) {
					GUI.Label(new Rect(24f, 254f, 304f, 44f), loginCodeEmail, loginCopy);
					if (GUI.Button(new Rect(332f, 254f, 84f, 32f), W("Change", "Изменить"), loginLink)) {
						ResetLoginCodeStep();
					}
				} else {
					Rect emailRect = new Rect(24f, 254f, 392f, 44f);
					GUI.SetNextControlName("LoginEmail");
					authEmailText = LoginTextField(emailRect, authEmailText, 128, "email");
					if (string.IsNullOrEmpty(authEmailText)) GUI.Label(emailRect, "your@email.com", loginPlaceholder);
				}
				float buttonY = 330f;
				if (loginCodeSent) {
					GUI.Label(new Rect(24f, 310f, 392f, 20f), W("Verification Code", "Код подтверждения"), loginCopy);
					GUI.SetNextControlName("LoginCode"); authCodeText = LoginTextField(new Rect(24f, 338f, 392f, 44f), authCodeText, 12, "code");
					// Focus is applied once, during Repaint, after the field exists in this frame.
					// Clearing the flag lets the user move focus afterwards.
					if (loginFocusCode && Event.current.type == EventType.Repaint) {
						GUI.FocusControl("LoginCode");
						loginFocusCode = false;
					}
					// Remaining seconds are rounded up: 12.2 s left shows "Resend in 13s". The
					// button is enabled only when the count reaches zero.
					int resendSeconds = Mathf.CeilToInt(Mathf.Max(0f, loginResendAt - Time.realtimeSinceStartup));
					GUI.enabled = !busy && resendSeconds == 0;
					if (GUI.Button(new Rect(24f, 392f, 392f, 26f),
						resendSeconds > 0 ? W("Resend in ", "Повторить через ") + resendSeconds + W("s", " с") : W("Resend verification code", "Отправить код ещё раз"),
						loginLink)) StartEmailAuth();
					// In the code step the Continue button moves down to make room for the code
					// field and the resend link.
					buttonY = 434f;
				}
				// Continue needs a non-blank code in the code step, or an email that passes
				// ValidLoginEmail in the email step.
				bool canAdvanceLogin = loginCodeSent
					? !string.IsNullOrWhiteSpace(authCodeText)
					: ValidLoginEmail(authEmailText);
				GUI.enabled = !busy && canAdvanceLogin;
				Rect continueRect = new Rect(24f, buttonY, 392f, 44f);
				DrawSolidRect(continueRect, new Color(0f, 0.6f, 0.88f));
				if (GUI.Button(new Rect(continueRect.x + 1f, continueRect.y + 1f, continueRect.width - 2f, continueRect.height - 2f), busy ? W("Please wait…", "Подождите…") : W("Continue", "Продолжить"), loginButton)) {
					if (loginCodeSent) ConfirmEmailAuth(true); else StartEmailAuth();
				}
				// Enter or keypad Enter does the same as Continue, but only when Continue would be
				// enabled, because GUI.enabled still holds that state here. The key event is then
				// consumed.
				if (GUI.enabled && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) { Event.current.Use(); if (loginCodeSent) ConfirmEmailAuth(true); else StartEmailAuth(); }
				GUI.enabled = true;
				if (!string.IsNullOrEmpty(authFlowStatusText)) {
					GUI.Label(new Rect(24f, buttonY + 56f, 392f, 40f), authFlowStatusText, loginCopy);
				}
				GUI.Label(new Rect(24f, 540f, 392f, 64f), W("New to Lynx? Your account is created after email verification. Choose how to start after sign-in.", "Впервые в Lynx? Аккаунт создаётся после подтверждения email. Выберите, как начать, после входа."), loginCopy);
				}
				// The language and exit links are re-enabled in both branches, including while a
				// request is busy.
				GUI.enabled = true;
				if (GUI.Button(new Rect(24f, 610f, 48f, 26f), "RU", loginLink)) LynxWelcomeLanguage.Set("ru");
				if (GUI.Button(new Rect(80f, 610f, 48f, 26f), "EN", loginLink)) LynxWelcomeLanguage.Set("en");
				if (GUI.Button(new Rect(352f, 610f, 64f, 26f), W("Exit", "Выход"), loginLink)) Application.Quit();
				GUI.Label(new Rect(24f, 642f, 392f, 14f), "© 2026 Lynx. All rights reserved.", loginSmall);
			} finally { GUI.matrix = matrix; GUI.color = color; GUI.enabled = wasEnabled; GUI.depth = depth; }
		}
		
		/// <summary>
		/// Wraps the shared text field. For the first 16 mouse or key presses across all login
		/// fields, it logs the focus, enabled state, modifier keys and whether the value changed.
		/// The trace counter only grows here.
		/// </summary>
		private string LoginTextField(Rect rect, string value, int maxLength, string field) {
			// rawType is read so that events already consumed by other controls are still counted.
			EventType rawType = Event.current.rawType;
			bool trace = loginInputTraceCount < 16 && (rawType == EventType.MouseDown || rawType == EventType.KeyDown);
			bool enabledBefore = GUI.enabled, appFocusedBefore = Application.isFocused, hasCharacter = Event.current.character != '\0';
			int keyboardBefore = GUIUtility.keyboardControl;
			bool alt = Event.current.alt, control = Event.current.control, shift = Event.current.shift, inputString = !string.IsNullOrEmpty(Input.inputString);
			string result = TerminalTextInput.TextField(rect, value ?? string.Empty, maxLength, loginField);
			if (trace) {
				loginInputTraceCount++;
				ChartTelemetry.Log("login_input", "", "field=" + field + " event=" + rawType + " enabled=" + enabledBefore + " appFocused=" + appFocusedBefore + " keyboardBefore=" + keyboardBefore + " keyboardAfter=" + GUIUtility.keyboardControl + " hasCharacter=" + hasCharacter + " consumed=" + (Event.current.type == EventType.Used) + " alt=" + alt + " control=" + control + " shift=" + shift + " inputStringAvailable=" + inputString + " changed=" + !string.Equals(value ?? string.Empty, result, StringComparison.Ordinal));
			}
			return result;
		}
		
		/// <summary>
		/// Scales the 440×680 canvas uniformly to fit the screen, centres it with empty bands on
		/// the spare axis, and combines it with the parent matrix. Example: at 1920×1080 the scale
		/// is min(4.36, 1.588) = 1.588, so the canvas is about 699 px wide and offset about 611 px
		/// on x and 0 on y.
		/// </summary>
		internal static Matrix4x4 LoginCanvasMatrix(float width, float height, Matrix4x4 parent, out float virtualWidth) {
			virtualWidth = 440f; float virtualHeight = 680f; float scale = Mathf.Min(width / virtualWidth, height / virtualHeight);
			Matrix4x4 offset = Matrix4x4.TRS(new Vector3((width - virtualWidth * scale) / 2f, (height - virtualHeight * scale) / 2f, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
			return parent * offset;
		}
		
		internal static bool ValidLoginEmail(string value) {
			if (string.IsNullOrWhiteSpace(value)) return false;
			try {
				MailAddress address = new MailAddress(value.Trim());
				return address.Address == value.Trim() && address.Host.Contains(".");
			} catch (FormatException) { return false; }
		}

        /// <summary>
        /// Toggles a measurement for the current symbol at the pointer. An existing measurement is
        /// simply removed. A new one is created only when the symbol has no open trades, a visual
        /// time base is available, and the point maps to a positive price at a time that is not in
        /// the future.
        /// </summary>
        private void ToggleManualDumpAtPointer() {
            if (!HasActiveChart() || chart == null || Camera.main == null || simulator.IsTradeReplay ||
                UiModalBlocksInput || TrainingSession.Enabled) return;
            Vector2 p = chart.ScreenToChartWorld(Input.mousePosition);
            // The point must lie inside the price area and not to the right of chart.OutputX.
            if (!chart.PriceRect.Contains(p) || p.x > chart.OutputX) return;
            string symbol = simulator.CurrentSymbol;
            if (manualDumps.Remove(symbol)) return;
            if (trade != null && trade.HasOpenTradesForSymbol(symbol)) return;
            if (!simulator.TryGetSymbolVisualTimebase(symbol, out long origin, out float originIndex)) return;
            // Maps pointer x linearly across the visible index range; the Max guard avoids
            // dividing by zero when the plot has no width. Example: xMin 100, PlotWidth 800,
            // visible indices 1000 to 2000 and pointer x 500 give 1000 + 400 / 800 × 1000 = 1500.
            float visualIndex = chart.VisualStartIndex + (p.x - chart.PriceRect.xMin) / Mathf.Max(0.0001f, chart.PlotWidth) * (chart.VisualEndIndex - chart.VisualStartIndex);
            // Converts the index distance from the origin into milliseconds. Example: origin index
            // 1400, index 1500 and 10 ticks per second give 10 s, so the anchor is origin + 10000
            // ms.
            long anchorTime = origin + (long)((visualIndex - originIndex) / simulator.ExternalVisualTicksPerSecond * 1000d);
            float anchorPrice = chart.ScreenToPrice(Input.mousePosition);
            if (anchorPrice <= 0f || anchorTime > ExchangeClock.UtcNowMs) return;
            // Lifetime and session are recorded so later updates can detect a replaced chart or a
            // new session. The cursor starts at the anchor, so the first scan covers everything
            // since that point.
            ManualDumpState state = new ManualDumpState {
                Measure = new ManualDumpMeasure(anchorTime, anchorPrice), Lifetime = simulator.GetChartLifetimeId(symbol), Session = simulator.GetChartSessionId(symbol), Cursor = anchorTime,
                Status = "Loading history…"
            };
            manualDumps[symbol] = state;
        }

        /// <summary>
        /// Labels the active chart's manual measurement at its anchor: the drop to the low so far,
        /// the fee-adjusted reward-to-risk of a long entry at the mark that targets the anchor, and
        /// the history status. Anchors outside the visible range are not drawn.
        /// </summary>
        private void DrawManualDump(float scale) {
            if (!HasActiveChart() || chart == null || Camera.main == null || simulator.IsTradeReplay ||
                !manualDumps.TryGetValue(simulator.CurrentSymbol, out ManualDumpState state)) return;
            if (!simulator.TryGetVisualIndexForSymbolTime(simulator.CurrentSymbol, state.Measure.AnchorTime, out float index) ||
                index < chart.VisualStartIndex || index > chart.VisualEndIndex) return;
            float range = Mathf.Max(1f, chart.VisualEndIndex - chart.VisualStartIndex);
            float worldX = chart.PriceRect.xMin + (index - chart.VisualStartIndex) / range * chart.PlotWidth;
            Vector2 anchor = WorldToGui(new Vector3(worldX, chart.PriceToY((float)state.Measure.AnchorPrice), 0f), scale);
            if (manualDumpStyle == null) manualDumpStyle = new GUIStyle(label) { fontSize = 12, wordWrap = false };
            string text = "DUMP " + state.Measure.Depth.ToString("0.00", CultureInfo.InvariantCulture) + "%"
                + (state.Multiple.HasValue ? "  R/R " + state.Multiple.Value.ToString("0.0", CultureInfo.InvariantCulture) : string.Empty)
                + (string.IsNullOrEmpty(state.Status) ? string.Empty : "  · " + state.Status);
            Rect box = new Rect(anchor.x + 6f, anchor.y - 24f, 260f, 20f);
            DrawSolidRect(new Rect(anchor.x - 3f, anchor.y - 3f, 6f, 6f), TerminalTheme.Amber);
            DrawSolidRect(box, TerminalTheme.Rgb(9, 13, 15, 0.82f));
            GUI.color = TerminalTheme.Amber;
            GUI.Label(new Rect(box.x + 4f, box.y, box.width - 8f, box.height), new GUIContent(text, state.FeeDescription ?? string.Empty), manualDumpStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Passed to trade as a delegate. It returns the anchor price of a live measurement for the
        /// symbol, or 0 when there is none or the chart lifetime has changed.
        /// </summary>
        private float ManualTakeProfitTarget(string symbol) {
            if (simulator == null || !manualDumps.TryGetValue(symbol, out ManualDumpState state) ||
                !simulator.HasSymbol(symbol) || simulator.GetChartLifetimeId(symbol) != state.Lifetime)
                return 0f;
            return (float)state.Measure.AnchorPrice;
        }

        private void UpdateManualDump() {
            // The delegate is assigned again on every update, so trade always reads this
            // instance's measurements.
            if (trade != null) trade.ManualTakeProfitTarget = ManualTakeProfitTarget;
            if (simulator == null || manualDumps.Count == 0) return;
            // Expired keys are collected first and removed afterwards, because removing entries
            // from a Dictionary during foreach throws.
            expiredManualDumps.Clear();
            foreach (KeyValuePair<string, ManualDumpState> item in manualDumps) {
                // A measurement ends when its symbol gets open trades, disappears, or its chart
                // lifetime changes.
                if (trade != null && trade.HasOpenTradesForSymbol(item.Key) ||
                    !simulator.HasSymbol(item.Key) || simulator.GetChartLifetimeId(item.Key) != item.Value.Lifetime)
                    expiredManualDumps.Add(item.Key);
            }
            for (int i = 0; i < expiredManualDumps.Count; i++) manualDumps.Remove(expiredManualDumps[i]);
            // Only the active chart's measurement is advanced; the others are just pruned.
            if (!HasActiveChart() || simulator.IsTradeReplay || !manualDumps.TryGetValue(simulator.CurrentSymbol, out ManualDumpState state)) return;
            if (Time.unscaledTime < state.NextUpdate) return;
            // Updates are throttled to once every 0.2 s of unscaled time.
            state.NextUpdate = Time.unscaledTime + 0.2f;
            string symbol = simulator.CurrentSymbol;
            long now = ExchangeClock.UtcNowMs;
            int session = simulator.GetChartSessionId(symbol);
            // A new session resets the cursor to the anchor, so the whole span is scanned again.
            if (session != state.Session) { state.Session = session; state.Cursor = state.Measure.AnchorTime; }
            long loadedOldest = simulator.ManualDumpHistoryStart(symbol);
            // Zero means no trade history has been loaded yet. A measurement that is already
            // complete keeps no status text.
            if (loadedOldest == 0L) {
                state.Status = state.Complete ? null : "Waiting for trades";
                return;
            }
            // Marked partial when the oldest loaded trade is more than one second after the
            // cursor. Because of |= the flag stays set once raised.
            state.Partial |= loadedOldest > state.Cursor + 1000L;
            double previousLow = state.Measure.Low;
            if (simulator.TryManualDumpLow(symbol, state.Cursor, now, out float low, out long lowTime))
                state.Measure.Observe(lowTime, low, now, !state.Initialized);
            // A new, lower low clears the reward/risk multiple until it is worked out again below.
            if (!double.IsNaN(state.Measure.Low) && (double.IsNaN(previousLow) || state.Measure.Low < previousLow)) state.Multiple = null;
            state.Complete = !double.IsNaN(state.Measure.Low);
            state.Initialized = state.Complete;
            // The next scan starts 500 ms before now, but never before the anchor, so consecutive
            // scans overlap.
            state.Cursor = Math.Max(state.Measure.AnchorTime, now - 500L);
            state.Status = state.Partial ? "Partial cached history" : null;
            // The multiple is only recomputed with a finite, positive mark price and a trade
            // object. Without a round-trip fee it becomes null.
            if (simulator.TryGetTradableMarkPriceForSymbol(symbol, out float mark, out long _, out float _) && float.IsFinite(mark) && mark > 0f && trade != null) {
                float stop = trade.PreviewLongSmartStop(mark);
                bool hasFee = trade.TryRewardRiskFee(out double roundTripFee, out string feeDescription);
                state.FeeDescription = feeDescription;
                state.Multiple = hasFee && state.Measure.TryRewardRisk(now, mark, stop, out double multiple, roundTripFee)
                    ? multiple
                    : (double?)null;
            }
        }
        
        /// <summary>
        /// Finds or adds the router component on the simulator's GameObject the first time it is
        /// used. Its market and feed references are set again on every access. It throws when
        /// simulator is not set.
        /// </summary>
        private TerminalMarketRouter MarketRouter {
            get {
                if (simulator == null) throw new System.InvalidOperationException("Terminal market root is not initialized.");
                GameObject root = simulator.gameObject;
                if (marketRouter == null) marketRouter = root.GetComponent<TerminalMarketRouter>();
                if (marketRouter == null) marketRouter = root.AddComponent<TerminalMarketRouter>();
                marketRouter.Market = simulator;
                marketRouter.Bybit = bybitFeed;
                return marketRouter;
            }
        }
        
        /// <summary>
        /// Draws the venue selector. It is disabled while a symbol lookup is running, and a click
        /// toggles the venue menu. The icon and the venue name both follow the same boolean flag.
        /// </summary>
        private void DrawSearchVenue(float x, float width) {
            searchVenueButton = new Rect(x, 7f, width, 30f);
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && !symbolLookupInFlight;
			if (GUI.Button(searchVenueButton, GUIContent.none, panel)) searchVenueMenuOpen = !searchVenueMenuOpen;
            GUI.Label(new Rect(x + 6f, 14f, 30f, 17f), "Exch:", topBarCaption);
            DrawConnectionIcon(new Rect(x + 38f, 13f, 18f, 18f), searchBingX ? "settings" : "bybit", Color.white);
            string venue = searchBingX ? "BingX" : "Bybit";
            GUI.Label(new Rect(x + 60f, 13f, width - 76f, 19f), venue, label);
            // The chevron texture is loaded once and cached. If it is missing, the arrow is simply
            // not drawn.
            if (searchVenueChevron == null) searchVenueChevron = Resources.Load<Texture2D>("TradeSettingsIcons/chevron-down");
            if (searchVenueChevron != null) GUI.DrawTexture(new Rect(x + width - 16f, 17f, 10f, 10f), searchVenueChevron, ScaleMode.ScaleToFit);
            GUI.enabled = wasEnabled;
        }
		
	}
}
