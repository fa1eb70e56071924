/*
 * Polls a billing server for the user's Testing Program status and posts programme actions,
 * keeping one validated snapshot plus busy, error and timestamp state for the UI to read. Tick is
 * called repeatedly with the current URL, token and device. A change to any of them cancels
 * in-flight work, bumps a generation counter and clears state; otherwise a refresh starts every 60
 * seconds or on demand. Refresh and Act both go through Send, which turns HTTP statuses into
 * user-facing messages, and Parse, which rejects malformed snapshots. Every async continuation
 * checks the captured generation and token before writing state, so results from an earlier
 * identity are dropped.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class MyLynxTesting : IDisposable
    {
        private readonly HttpClient http;
        private CancellationTokenSource session;
        /// <summary>
        /// identity is the URL, token and device joined with newlines, so any one of them changing
        /// counts as a new identity; root is recomputed from the URL on every Tick.
        /// </summary>
        private string identity, root, token, device;
        /// <summary>
        /// Incremented on each identity change and on Dispose; async work compares it with the
        /// value it captured at start.
        /// </summary>
        private int generation;
        private DateTime nextRefresh;
        public TestingSnapshot Snapshot { get; private set; }
        public bool Busy { get; private set; }
        public bool KnownProgram { get; private set; }
        public string Error { get; private set; }
        public DateTime UpdatedUtc { get; private set; }
        /// <summary>
        /// Incremented on every accepted snapshot, so readers can tell that a new snapshot arrived.
        /// </summary>
        public int Revision { get; private set; }

        public MyLynxTesting(HttpMessageHandler handler = null)
        {
            session = new CancellationTokenSource();
            // A caller-supplied handler replaces the default one, so AllowAutoRedirect = false
            // applies only when none is given; responses larger than 2097152 bytes fail instead of
            // being buffered.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(12),
                MaxResponseContentBufferSize = 2097152
            };
        }

        /// <summary>
        /// Throws FormatException unless status is present. When Enrolled is true, reward totals
        /// must not be negative and every milestone needs an id and a status. When it is false,
        /// status must be exactly NOT_ENROLLED.
        /// </summary>
        public static TestingSnapshot Parse(string json)
        {
            var p = JsonUtility.FromJson<TestingSnapshot>(json);
            if (p == null || string.IsNullOrEmpty(p.status)) throw new FormatException("Missing program status.");
            p.milestones = p.milestones ?? Array.Empty<TestingMilestone>();
            // An offer or cashout without an id is treated as absent, because JsonUtility fills
            // missing nested objects with empty instances rather than null.
            if (string.IsNullOrEmpty(p.communityOffer?.id)) p.communityOffer = null;
            if (string.IsNullOrEmpty(p.cashout?.id)) p.cashout = null;
            if (p.Enrolled)
            {
                foreach (var s in new[] {
                             p.earnedTestingLc, p.pendingTestingLc, p.availableLc, p.maxTestingLc
                         })
                    if (MyLynxBilling.Coins(s) < 0) throw new FormatException("Invalid reward.");

                foreach (var m in p.milestones)
                {
                    if (m == null || string.IsNullOrEmpty(m.id) || string.IsNullOrEmpty(m.status))
                        throw new FormatException("Invalid milestone.");
                    // The return value is discarded, so these calls matter only for any exception
                    // Coins raises.
                    MyLynxBilling.Coins(m.rewardLc);
                }

                if (p.communityOffer != null)
                {
                    MyLynxBilling.Coins(p.communityOffer.baseTestingLc);
                    MyLynxBilling.Coins(p.communityOffer.offeredTotalLc);
                }

                if (p.cashout != null)
                {
                    MyLynxBilling.Coins(p.cashout.amountLc);
                    MyLynxBilling.Coins(p.cashout.amountUsd);
                }
            }
            else if (p.status != "NOT_ENROLLED")
            {
                throw new FormatException("Missing program identity.");
            }

            // OrderBy is stable, so milestones with equal sortOrder keep the server's order.
            p.milestones = p.milestones.OrderBy(m => m.sortOrder).ToArray();
            return p;
        }

        public void Tick(string url, string authToken, string deviceId, bool force = false)
        {
            var id = url + "\n" + authToken + "\n" + deviceId;
            if (identity != id)
            {
                // The old token is cancelled before disposal so that a pending Send stops. The old
                // Refresh then sees a changed generation and leaves Busy untouched, which is why
                // Busy is reset here.
                session.Cancel();
                session.Dispose();
                session = new CancellationTokenSource();
                generation++;
                identity = id;
                token = authToken;
                device = deviceId;
                Snapshot = null;
                KnownProgram = false;
                Busy = false;
                Error = null;
                nextRefresh = DateTime.MinValue;
                UpdatedUtc = default;
            }

            // The check runs after the identity reset, so signing out still clears the previous
            // user's snapshot.
            if (string.IsNullOrWhiteSpace(token))
            {
                Error = "Sign in to view your Testing Program.";
                return;
            }

            try
            {
                root = MyLynxBilling.Root(url);
            }
            catch (Exception)
            {
                // Any exception from Root is reported with this message, and no request is sent.
                Error = "A secure license server connection is required.";
                return;
            }

            // Fire-and-forget: Refresh catches its own exceptions, and Busy prevents overlapping
            // refreshes.
            if (!Busy && (force || DateTime.UtcNow >= nextRefresh))
                _ = Refresh();
        }

        private async Task<string> Send(string path, string body, CancellationToken cancel)
        {
            // A null body means GET; otherwise the request is a POST with a JSON body. path is
            // appended to the fixed testing endpoint.
            using var r = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
                root + "/api/billing/testing/me" + path);
            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            r.Headers.Add("X-Device-ID", device);
            if (body != null) r.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(r, cancel);
            var status = (int)response.StatusCode;
            // These are InvalidOperationException, so Message shows their text unchanged;
            // transport errors and parse errors get the generic connection text instead.
            if (status == 401) throw new InvalidOperationException("Session expired. Sign in again.");
            if (status == 403 || status == 409 || status == 410)
                throw new InvalidOperationException("This action is no longer available. Refresh status.");
            if (status == 404 || status == 405)
                throw new InvalidOperationException("Testing Program is unavailable on this server.");
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("The request could not be completed. Refresh status.");
            return await response.Content.ReadAsStringAsync();
        }

        private async Task Refresh()
        {
            var version = generation;
            var cancel = session.Token;
            Busy = true;
            // The snapshot is cleared while the request runs, so Act, which needs a non-null
            // Snapshot, cannot act on stale data.
            Snapshot = null;
            Error = null;
            try
            {
                var p = Parse(await Send("", null, cancel));
                if (version == generation && !cancel.IsCancellationRequested) Set(p);
            }
            catch (Exception ex)
            {
                if (version == generation && !cancel.IsCancellationRequested) Error = Message(ex);
            }
            finally
            {
                if (version == generation)
                {
                    Busy = false;
                    // The next automatic refresh is due 60 seconds after completion, whether the
                    // request succeeded or failed.
                    nextRefresh = DateTime.UtcNow.AddSeconds(60);
                }
            }
        }

        private void Set(TestingSnapshot p)
        {
            Snapshot = p;
            KnownProgram = p.Enrolled;
            UpdatedUtc = DateTime.UtcNow;
            Revision++;
        }

        private static string Message(Exception ex)
        {
            return ex is InvalidOperationException ? ex.Message :
                "Connection error. Refresh status before trying again.";
        }

        /// <summary>
        /// Returns null for unknown actions, which Act treats as not allowed.
        /// </summary>
        public static string ActionPath(string action)
        {
            switch (action)
            {
                case "SUBMIT_MILESTONE": return "/milestone-submit";
                case "REQUEST_CASHOUT": return "/cashout";
                case "ACCEPT_COMMUNITY_OFFER": return "/community-offer/accept";
                case "DECLINE_COMMUNITY_OFFER": return "/community-offer/decline";
                default: return null;
            }
        }

        /// <summary>
        /// Returns true only when the server confirmed saved = true and the identity did not
        /// change. It returns false without sending anything unless the snapshot belongs to
        /// expectedProgramId, allows the action, and objectId names a submittable milestone or the
        /// current community offer.
        /// </summary>
        public async Task<bool> Act(string action, string expectedProgramId, string objectId, string notes)
        {
            if (Busy || Snapshot == null || Snapshot.id != expectedProgramId || !Snapshot.Allows(action) ||
                ActionPath(action) == null)
                return false;
            if (action == "SUBMIT_MILESTONE" && !Snapshot.milestones.Any(m =>
                    m.id == objectId && TestingStageContent.CanSubmit(Snapshot, m))) return false;
            // Both ACCEPT_ and DECLINE_COMMUNITY_OFFER end with this suffix, so both require
            // objectId to match the current offer.
            if (action.EndsWith("COMMUNITY_OFFER", StringComparison.Ordinal) &&
                Snapshot.communityOffer?.id != objectId) return false;
            var version = generation;
            var cancel = session.Token;
            Busy = true;
            Snapshot = null;
            Error = null;
            var saved = false;
            try
            {
                var response = await Send(ActionPath(action),
                    JsonUtility.ToJson(new Command { objectId = objectId, notes = notes }), cancel);
                // A response that lacks saved = true counts as a failure, even though the server
                // may have applied the change.
                if (JsonUtility.FromJson<Saved>(response)?.saved != true)
                    throw new InvalidOperationException("Action result could not be confirmed. Refresh status.");
                saved = true;
            }
            catch (Exception ex)
            {
                if (version == generation && !cancel.IsCancellationRequested) Error = Message(ex);
            }

            // The status is re-fetched after the POST whether or not it succeeded. If the identity
            // changed meanwhile, Busy belongs to the new generation and is left alone.
            if (version != generation || cancel.IsCancellationRequested) return false;
            try
            {
                var p = Parse(await Send("", null, cancel));
                if (version == generation && !cancel.IsCancellationRequested) Set(p);
            }
            catch (Exception ex)
            {
                if (version == generation && !cancel.IsCancellationRequested)
                    Error = saved ? "Saved. Refresh status to see the result." : Message(ex);
            }
            finally
            {
                if (version == generation)
                {
                    Busy = false;
                    nextRefresh = DateTime.UtcNow.AddSeconds(60);
                }
            }

            return saved && version == generation && !cancel.IsCancellationRequested;
        }

        [Serializable]
        private sealed class Command
        {
            public string objectId;
            public string notes;
        }

        [Serializable]
        private sealed class Saved
        {
            public bool saved;
        }

        public void Dispose()
        {
            // Bumping the generation makes any pending continuation discard its result instead of
            // touching disposed state.
            generation++;
            session.Cancel();
            session.Dispose();
            http.Dispose();
        }
    }
}
