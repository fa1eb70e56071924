/*
 * Draws the tester program modal and sends the chosen program action once the user confirms it.
 * Each frame, DrawTestingDialog polls the program and shows either stage details or plain dialog
 * text. It enables the action button only while the latest snapshot still allows the pending
 * action for the same program and has not changed since the dialog opened. Submitting a stage
 * takes two clicks: the first switches to a confirmation view, and the second closes the modal and
 * starts SubmitTestingAction without awaiting it. DrawTestingStageDetails lays out instructions
 * through TestingParagraph, which advances a shared row cursor.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench {
	public sealed partial class TerminalOverlay {
		private void DrawTestingDialog(float width, float height) {
			EnsureMyLynxStyles();
			TickTestingProgram(false);
			// Escape closes the modal and consumes the event so no other IMGUI control reacts to
			// it; returning skips the rest of this frame's drawing.
			if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
				TestingModal = false;
				Event.current.Use();
				return;
			}
			GUI.enabled = true;
			// The first card covers the whole area as a backdrop; the second card is the dialog
			// itself.
			TestingCard(new Rect(0, 0, width, height));
			// The dialog is capped at 720 wide and at 660 tall with stage details or 320 without,
			// keeping 16 pixels of margin on each side; for example, a 1000x500 area with a
			// milestone gives a 720x468 dialog at (140, 16).
			float w = Mathf.Min(720, width - 32), h = Mathf.Min(testingMilestone != null ? 660 : 320, height - 32), x = (width - w) / 2, y = (height - h) / 2;
			TestingCard(new Rect(x, y, w, h));
			LcText(new Rect(x + 20, y + 14, w - 80, 56), testingConfirmStage ? "Submit stage for review?" : testingDialogTitle, lcTitle);
			if (GUI.Button(new Rect(x + w - 54, y + 14, 34, 28), "X", tabInactive)) { TestingModal = false; return; }
			if (testingMilestone != null && !testingConfirmStage) DrawTestingStageDetails(new Rect(x + 20, y + 76, w - 40, Mathf.Max(40, h - 164)));
			else {
				string content = testingConfirmStage ? TestingStageContent.ConfirmHelp(TestingLanguage) : testingDialogText;
				float contentHeight = lcBody.CalcHeight(new GUIContent(content), w - 70) + 12;
				testingDialogScroll = GUI.BeginScrollView(new Rect(x + 20, y + 76, w - 40, Mathf.Max(40, h - 164)), testingDialogScroll, new Rect(0, 0, w - 60, contentHeight));
				LcText(new Rect(0, 0, w - 70, contentHeight), content, lcBody);
				GUI.EndScrollView();
			}
			TestingSnapshot snapshot = testingProgram.Snapshot;
			// The snapshot is serialized only when the program revision moves; the comparison
			// against the JSON stored at open is OR-ed in, so once a change is seen the flag stays
			// set while the dialog is open.
			if (snapshot != null && testingDialogRevision != testingProgram.Revision) {
				testingDialogStateChanged |= testingDialogSnapshot != JsonUtility.ToJson(snapshot);
				testingDialogRevision = testingProgram.Revision;
			}
			// The action counts as available only when no request is running, the snapshot is for
			// the same program, it lists the action as allowed, and nothing has changed since
			// opening.
			bool currentAction = !testingProgram.Busy && snapshot != null && snapshot.id == testingProgramId && snapshot.Allows(testingAction)
				&& !testingDialogStateChanged;
			// Stage submission also requires the milestone matching testingObject to pass
			// CanSubmit; if no id matches, Array.Find gives null and CanSubmit receives that.
			if (currentAction && testingAction == "SUBMIT_MILESTONE") {
				var selected = Array.Find(snapshot.milestones, m => m.id == testingObject);
				currentAction = TestingStageContent.CanSubmit(snapshot, selected);
			}
			// Message precedence: a program error, then the busy notice, then the changed-status
			// notice, then an empty line when the action is available or absent, else an
			// unavailable notice.
			string message = testingProgram.Error ?? (testingProgram.Busy ? "Refreshing status..." : testingDialogStateChanged ? "Status changed. Close this window and review the updated program." : currentAction || testingAction == null ? "" : "Waiting for Lynx Team / action unavailable.");
			LcText(new Rect(x + 20, y + h - 70, w - 40, 28), message, lcSmall, TerminalTheme.Amber);
			if (GUI.Button(new Rect(x + 20, y + h - 40, 120, 28), testingAction == null ? "Close" : "Cancel", tabInactive)) { TestingModal = false; return; }
			// Every exit below resets GUI.enabled to true so the rest of the overlay is not drawn
			// disabled.
			GUI.enabled = currentAction;
			if (testingAction != null && GUI.Button(new Rect(x + w - 210, y + h - 40, 190, 28), testingAction == "SUBMIT_MILESTONE" ? testingConfirmStage ? "Submit" : "Submit for review" : testingAction == "REQUEST_CASHOUT" ? "Request Cash-out" : "Confirm", tabActive)) {
				// The first click on a stage submission only switches to the confirmation text and
				// resets the scroll; the request goes out on the second click.
				if (testingAction == "SUBMIT_MILESTONE" && !testingConfirmStage) {
					testingConfirmStage = true;
					testingDialogScroll = Vector2.zero;
					GUI.enabled = true;
					return;
				}
				// The fields are copied into locals so the request uses the values from the moment
				// of the click.
				string action = testingAction, target = testingObject, program = testingProgramId;
				string notes = null;
				TestingModal = false;
				if (action == "REQUEST_CASHOUT") TestingEvent("cashout_confirmed");
				// The task is discarded; success handling happens inside SubmitTestingAction.
				_ = SubmitTestingAction(action, program, target, notes);
			}
			GUI.enabled = true;
		}
		private void DrawTestingStageDetails(Rect area) {
			TestingStageDefinition stage = TestingStageContent.Find(testingMilestone);
			TestingStageText content = stage?.Text(TestingLanguage);
			bool interactive = GUI.enabled;
			string[] contentLanguages = { "ru", "en" };
			// An unknown language falls back to index 0, Russian.
			int selectedLanguage = Array.IndexOf(contentLanguages, TestingLanguage);
			if (selectedLanguage < 0) selectedLanguage = 0;
			int chosenLanguage = GUI.Toolbar(new Rect(area.x, area.y, 220, 26), selectedLanguage, new[] { "Content: Russian", "English" });
			// A new choice is saved, and the feedback URL is recomputed for that language, which
			// may set an error instead. The scroll resets and the stage text is read again.
			if (chosenLanguage != selectedLanguage) {
				testingContentLanguage = contentLanguages[chosenLanguage];
				UserDataStore.Instance.SetSetting("testing_content_language", testingContentLanguage);
				testingFeedbackUrl = TestingStageContent.FeedbackUrl(testingMilestone, TestingLanguage, out testingFeedbackError);
				testingDialogScroll = Vector2.zero;
				content = stage?.Text(TestingLanguage);
			}
			float width = area.width - 22;
			// The scroll content height is the value measured in the previous frame and updated at
			// the end of this method, so a change in content gets its correct scroll range one
			// frame later.
			testingDialogScroll = GUI.BeginScrollView(new Rect(area.x, area.y + 34, area.width, Mathf.Max(30, area.height - 34)), testingDialogScroll, new Rect(0, 0, width, testingDetailsHeight));
			float row = 0;
			TestingParagraph(ref row, width, "Reward: " + TestingLc(testingMilestone.rewardLc) + " LC · " + TestingStageContent.Status(testingMilestone), lcSmall);
			TestingParagraph(ref row, width, "Goal", lcHeading);
			TestingParagraph(ref row, width, content?.goal ?? testingMilestone.description, lcBody);
			TestingParagraph(ref row, width, "What to do", lcHeading);
			foreach (string task in content?.tasks ?? Array.Empty<string>()) TestingParagraph(ref row, width, "• " + task, lcBody);
			TestingParagraph(ref row, width, "Completion criteria", lcHeading);
			TestingParagraph(ref row, width, content?.completionCriteria ?? (TestingLanguage == "en" ? "Instructions are being prepared." : "Инструкция для этого этапа готовится."), lcBody);
			TestingParagraph(ref row, width, "Feedback", lcHeading);
			TestingParagraph(ref row, width, TestingStageContent.FeedbackHelp(TestingLanguage), lcBody);
			TestingSnapshot state = testingProgram.Snapshot;
			TestingMilestone currentMilestone = state != null ? Array.Find(state.milestones, m => m.id == testingObject) : null;
			// The feedback button follows the same conditions as submitting, and it also needs a
			// URL; interactive keeps it disabled when the caller had disabled the GUI.
			bool allowed = interactive && !testingProgram.Busy && state?.id == testingProgramId && !testingDialogStateChanged && TestingStageContent.CanSubmit(state, currentMilestone) && testingFeedbackUrl != null;
			GUI.enabled = allowed;
			if (GUI.Button(new Rect(0, row, width, 32), "Open feedback form", tabActive)) Application.OpenURL(testingFeedbackUrl);
			GUI.enabled = interactive;
			row += 42;
			if (testingFeedbackUrl == null) TestingParagraph(ref row, width, testingFeedbackError ?? TestingStageContent.MissingForm(TestingLanguage), lcSmall);
			testingDetailsHeight = row + 8;
			GUI.EndScrollView();
		}
		/// <summary>
		/// Measures the text at the given width with a 22-pixel minimum, draws it, and moves the
		/// row down by that height plus a 10-pixel gap; null text draws as empty.
		/// </summary>
		private void TestingParagraph(ref float row, float width, string text, GUIStyle style) {
			float height = Mathf.Max(22, style.CalcHeight(new GUIContent(text ?? ""), width));
			LcText(new Rect(0, row, width, height), text ?? "", style);
			row += height + 10;
		}
		/// <summary>
		/// Only a successful Act records accept or decline events for community offers. Accepting
		/// also stores the program as the converted license, revalidates the license when a client
		/// exists, and disposes and clears the billing object.
		/// </summary>
		private async Task SubmitTestingAction(string action, string program, string id, string notes) {
			if (await testingProgram.Act(action, program, id, notes)) {
				if (action == "ACCEPT_COMMUNITY_OFFER") TestingEvent("community_offer_accepted");
				if (action == "DECLINE_COMMUNITY_OFFER") TestingEvent("community_offer_declined");
				if (action == "ACCEPT_COMMUNITY_OFFER") {
					testingConvertedLicense = program;
					if (licenseClient != null) await licenseClient.ValidateAsync();
					myLynxBilling?.Dispose();
					myLynxBilling = null;
				}
			}
		}
	}
}
