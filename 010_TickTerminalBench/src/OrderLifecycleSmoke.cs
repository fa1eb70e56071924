/*
 * Runs an offline order lifecycle check when the process is started with --order-lifecycle-smoke,
 * optionally followed by an output directory, which defaults to a temp folder. It disables the
 * active scene and replays a synthetic opening fill, a funding execution, a flat position update
 * and a matching closing fill through RealOrderStateManager and the private WebSocket component.
 * It then checks order and position invariants and that the journal flushed non-empty event and
 * execution files. The outcome is written to result.json and to the exit code: 0 on pass, or 1
 * with the exception text on failure.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TickTerminalBench
{
    /// <summary>Offline order reducer proof and journal write/flush check.</summary>
    public static class OrderLifecycleSmoke
    {
        [Serializable] private sealed class Failure { public string error; }

        /// <summary>
        /// Returns false when the flag is absent, so normal startup continues; otherwise returns
        /// true after requesting quit.
        /// </summary>
        public static bool TryRun()
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "--order-lifecycle-smoke");
            if (index < 0) return false;
            var directory = index + 1 < args.Length
                ? Path.GetFullPath(args[index + 1])
                : Path.Combine(Path.GetTempPath(), "lynx-lifecycle-smoke");
            // The directory is created before the try block so that the failure branch can write
            // result.json into it.
            Directory.CreateDirectory(directory);
            try
            {
                // Keep proof-only services out of the batch-mode player loop.
                foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
                    root.SetActive(false);
                var host = new GameObject("Offline order lifecycle smoke");
                // The host stays inactive, so its components are driven only by the direct calls
                // below and not by the player loop.
                host.SetActive(false);
                var state = host.AddComponent<RealOrderStateManager>();
                state.SetJournalDirectory(directory);
                var web = host.AddComponent<BybitPrivateWebSocket>(); web.orderState = state;
                const string open = "{\"topic\":\"execution\",\"data\":[{\"category\":\"linear\",\"symbol\":\"OFFLINEUSDT\"," +
                    "\"orderId\":\"in\",\"side\":\"Buy\",\"orderType\":\"Limit\",\"execType\":\"Trade\",\"execId\":\"in\"," +
                    "\"execQty\":\"360\",\"execPrice\":\"0.13506\",\"closedSize\":\"0\",\"execTime\":\"1000\",\"extraFees\":[{\"fee\":\"0\"}]}]}";
                // Opening fill: buys 360 at 0.13506 with closedSize 0, at execTime 1000.
                web.ReplayPrivateMessage(open);
                state.ApplyExecutionUpdate("", "funding", "OFFLINEUSDT", "Buy", 360f, 0.136f, 0.01f, 0f, "Funding", "funding",
                    null, 0L, 0L, "UNSPECIFIED");
                state.ApplyPositionUpdate("OFFLINEUSDT", "", 0f, 0f, 0f, 0f, 0f, 0f, 1, 0f, false, 0f, false, 0f, false, 2000, 2);
                // Closing fill derived by text replacement: "in" becomes "out" for both orderId
                // and execId, Buy becomes Sell, closedSize goes from 0 to 360 and execTime from
                // 1000 to 2000.
                web.ReplayPrivateMessage(open.Replace("\"in\"", "\"out\"").Replace("\"Buy\"", "\"Sell\"")
                    .Replace("\"closedSize\":\"0\"", "\"closedSize\":\"360\"").Replace("\"1000\"", "\"2000\""));
                var position = state.Positions[0];
                // Expects exactly two orders, 360 opened and 360 closed, no remaining exposure,
                // and an available closed execution price.
                if (state.Orders.Count != 2 || position.OpenExecutionQty != 360 || position.CloseExecutionQty != 360 ||
                    position.HasExposure || !position.TryGetClosedExecutionPrice(out _))
                    throw new InvalidOperationException("Lifecycle invariant failed");
                // Prove the player can durably create the evidence it will need.
                if (!TradingJournal.Flush(3000) ||
                    new FileInfo(Path.Combine(directory, "private_events.jsonl")).Length == 0 ||
                    new FileInfo(Path.Combine(directory, "real_executions.tsv")).Length == 0)
                    throw new InvalidOperationException("Player journal verification failed");
                // These fixed values repeat what the checks above have just asserted.
                File.WriteAllText(Path.Combine(directory, "result.json"),
                    "{\"passed\":true,\"opened\":360,\"closed\":360,\"orders\":2,\"rawJournal\":true}");
                Application.Quit(0);
            }
            catch (Exception ex)
            {
                // Any failure, including a journal problem, is written as the full exception text.
                File.WriteAllText(Path.Combine(directory, "result.json"), JsonUtility.ToJson(new Failure { error = ex.ToString() }));
                Application.Quit(1);
            }
            return true;
        }
    }
}
