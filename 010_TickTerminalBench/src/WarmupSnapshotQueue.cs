/*
 * Holds up to 32 pending trade batches and feeds them one trade at a time, within a time and count
 * budget per call. Enqueue refuses empty batches and any batch matching a queued one on symbol,
 * session and lifetime. Pump works through the front batch using caller-supplied validity, apply
 * and completion callbacks.
 */
using System.Collections.Generic;

namespace TickTerminalBench
{
    internal sealed class WarmupSnapshotQueue
    {
        internal sealed class Batch
        {
            internal string Symbol;
            internal int Session;
            internal long Lifetime;
            internal IReadOnlyList<BybitPublicTradeParser.Trade> Trades;
            /// <summary>
            /// Next is the index of the next trade to apply; Added counts the trades that apply
            /// accepted.
            /// </summary>
            internal int Next;
            internal int Added;
        }
        private readonly Queue<Batch> batches = new Queue<Batch>();
        internal int Count { get { return batches.Count; } }
        internal void Clear() { batches.Clear(); }
        internal bool Enqueue(string symbol, int session, IReadOnlyList<BybitPublicTradeParser.Trade> trades, long lifetime = 0L)
        {
            foreach (Batch batch in batches) if (batch.Symbol == symbol && batch.Session == session && batch.Lifetime == lifetime) return false;
            // Empty batches are refused here, which lets Pump read Trades[Next] without a bounds
            // check.
            if (batches.Count >= 32 || trades.Count == 0) return false;
            batches.Enqueue(new Batch { Symbol = symbol, Session = session, Lifetime = lifetime, Trades = trades });
            return true;
        }
        internal int Pump(System.Func<Batch, bool> valid, System.Func<Batch, BybitPublicTradeParser.Trade, bool> apply,
            System.Action<Batch> completed, System.Func<double> elapsedMs, double budgetMs = 2.0, int maxTrades = 64)
        {
            int fed = 0;
            // Stops at whichever comes first: an empty queue, maxTrades fed, or elapsedMs reaching
            // budgetMs. The time is checked before each trade, so the last trade may end past the
            // budget.
            while (batches.Count > 0 && fed < maxTrades && elapsedMs() < budgetMs)
            {
                Batch batch = batches.Peek();
                // A batch that fails valid is dropped without calling completed, even if some of
                // its trades were already fed.
                if (!valid(batch)) { batches.Dequeue(); continue; }
                if (apply(batch, batch.Trades[batch.Next])) batch.Added++;
                batch.Next++;
                fed++;
                // completed runs only after the finished batch has left the queue.
                if (batch.Next == batch.Trades.Count)
                {
                    batches.Dequeue();
                    completed(batch);
                }
            }
            return fed;
        }
    }
}
