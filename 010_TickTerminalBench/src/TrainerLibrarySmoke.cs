/*
 * Self-test component. Eight seconds after start, it writes a JSON report and saves a screenshot
 * next to it, then quits the application. The report covers the storage root, the training flag,
 * the repaint count, and how many private client, public feed and session objects exist.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    internal sealed class TrainerLibrarySmoke : MonoBehaviour
    {
        private int repaints;

        private void OnGUI()
        {
            // Counts only repaint events, which shows whether the GUI actually drew during the
            // wait.
            if (Event.current.type == EventType.Repaint)
            {
                repaints++;
            }
        }

        private IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(8f);
            // Waiting for the end of the frame lets the screenshot include the finished frame. The
            // one-second wait afterwards gives the capture time to be written before quitting.
            yield return new WaitForEndOfFrame();
            Report report = new Report
            {
                Product = Application.productName,
                Storage = TrainingSession.StorageRoot,
                TrainingOnly = TrainingSession.Enabled,
                Repaints = repaints,
                PrivateClients = FindObjectsByType<BybitPrivateClient>(FindObjectsSortMode.None).Length,
                PublicClients = FindObjectsByType<BybitPublicFeed>(FindObjectsSortMode.None).Length,
                Sessions = FindObjectsByType<TrainingSession>(FindObjectsSortMode.None).Length
            };
            string folder = Application.persistentDataPath;
            File.WriteAllText(Path.Combine(folder, "library-smoke.json"), JsonUtility.ToJson(report));
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "library-smoke.png"));
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        [Serializable]
        private sealed class Report
        {
            public string Product;
            public string Storage;
            public bool TrainingOnly;
            public int Repaints;
            public int PrivateClients;
            public int PublicClients;
            public int Sessions;
        }
    }
}
