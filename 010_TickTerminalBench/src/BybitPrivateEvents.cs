/*
 * Bybit v5 private rows and their hand-off to the main thread. PrivateTradeEvent is one row of the
 * order, execution or position topic (or of the matching REST lists), with Bybit's string numbers
 * kept as strings and read through Number, TryNumber and Time. PrivateEventEnvelope is the topic
 * message around them, PrivateEventReply a signed REST list of them. PrivateEventInbox carries whole messages and socket errors from the receive
 * thread to Update; a Reset starts a new generation, and anything published under an older one is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class PrivateEventEnvelope
    {
        public string topic;
        public PrivateTradeEvent[] data;
    }

    [Serializable]
    public sealed class PrivateTradeEvent
    {
        public string category;
        public string symbol;
        public string side;
        public string orderId;
        public string orderLinkId;
        public string orderType;
        public string orderStatus;
        public string rejectReason;
        public string stopOrderType;
        public bool reduceOnly;
        public bool closeOnTrigger;
        public string qty;
        public string price;
        public string avgPrice;
        public string execId;
        public string execType;
        public string execQty;
        public string execPrice;
        public string execFee;
        public string execTime;
        public string closedSize;
        public string size;
        public string entryPrice;
        public string markPrice;
        public string positionValue;
        public string takeProfit;
        public string stopLoss;
        public string leverage;
        public string unrealisedPnl;
        public string curRealisedPnl;
        public string cumRealisedPnl;
        public string updatedTime;
        public long seq;

        /// <summary>Only USDT perpetual rows belong to the terminal.</summary>
        public bool Linear => category == "linear";

        /// <summary>Bybit sends numbers as invariant strings; an empty or unreadable one is 0.</summary>
        public static float Number(string value) => TryNumber(value, out float number) ? number : 0f;

        public static bool TryNumber(string value, out float number)
        {
            number = 0f;
            return !string.IsNullOrEmpty(value) &&
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                !float.IsNaN(number) && !float.IsInfinity(number);
        }

        /// <summary>Milliseconds since the epoch; 0 when absent or unreadable.</summary>
        public static long Time(string value) =>
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms) && ms > 0 ? ms : 0L;

        /// <summary>
        /// Hands an execution row to the order state. A row of another category, without an
        /// execution id or symbol, or with an unreadable quantity or price is refused.
        /// </summary>
        public bool ApplyExecution(RealOrderStateManager orderState, string observationSource)
        {
            if (!Linear || string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(execId) ||
                !TryNumber(execQty, out float quantity) || !TryNumber(execPrice, out float fillPrice)) return false;
            orderState.ApplyExecutionUpdate(orderLinkId, orderId, symbol, side, quantity, fillPrice, Number(execFee), Number(closedSize),
                execType, execId, orderType, Time(execTime), seq, observationSource);
            return true;
        }
    }

    /// <summary>A signed REST reply whose result lists private rows (positions, executions).</summary>
    [Serializable]
    public sealed class PrivateEventReply
    {
        public int retCode;
        public string retMsg;
        public PrivateEventPage result;

        /// <summary>
        /// REST lists name their category once on the page rather than on each row, so the page's
        /// category is copied onto rows that lack one; Linear then reads alike for stream and REST
        /// rows.
        /// </summary>
        public static PrivateEventReply Parse(string body)
        {
            PrivateEventReply reply = UnityEngine.JsonUtility.FromJson<PrivateEventReply>(body);
            if (reply?.result?.list != null)
                foreach (PrivateTradeEvent row in reply.result.list)
                    if (row != null && string.IsNullOrEmpty(row.category)) row.category = reply.result.category;
            return reply;
        }
    }

    [Serializable]
    public sealed class PrivateEventPage
    {
        public string category;
        public string nextPageCursor;
        public PrivateTradeEvent[] list;
    }

    public sealed class PrivateEventInbox
    {
        /// <summary>Update applies at most this many messages a frame; more waiting is a backlog.</summary>
        private const int BacklogLimit = 512;
        private readonly Queue<Message> queue = new Queue<Message>();
        private int generation;

        public readonly struct Message
        {
            public readonly string Json;
            public readonly string Error;
            public readonly long ReceivedAt;

            public Message(string json, string error, long receivedAt)
            {
                Json = json;
                Error = error;
                ReceivedAt = receivedAt;
            }
        }

        public int Generation { get { lock (queue) return generation; } }
        public bool HasPending { get { lock (queue) return queue.Count > 0; } }
        public bool HasBacklog { get { lock (queue) return queue.Count > BacklogLimit; } }

        /// <summary>Queues a message or an error (json null) of the given socket generation.</summary>
        public void Publish(int socketGeneration, string json, string error)
        {
            lock (queue)
            {
                if (socketGeneration != generation) return;
                queue.Enqueue(new Message(json, error, ExchangeClock.MonotonicMs));
            }
        }

        public bool TryRead(out Message message)
        {
            lock (queue)
            {
                if (queue.Count > 0) { message = queue.Dequeue(); return true; }
                message = default;
                return false;
            }
        }

        /// <summary>Drops everything queued and starts a new generation.</summary>
        public void Reset()
        {
            lock (queue)
            {
                queue.Clear();
                generation++;
            }
        }
    }
}
