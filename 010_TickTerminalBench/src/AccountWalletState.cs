/*
 * Holds wallet balance and equity for one request cycle. Reset starts a new generation, and Apply
 * or Fail act only when given the current generation, so late replies from an older request are
 * ignored.
 */
namespace TickTerminalBench
{
    public sealed class AccountWalletState
    {
        public int Generation { get; private set; }
        public double Balance { get; private set; }
        public double Equity { get; private set; }
        public double ReceivedAt { get; private set; } = double.NegativeInfinity;
        public string Status { get; private set; } = "Loading...";
        /// <summary>
        /// Counts as fresh only when Status is Ready and the data is at most 15 units old: data
        /// received at 100 stays ready through now = 115.
        /// </summary>
        public bool Ready(double now) => Status == "Ready" && now - ReceivedAt <= 15;
        public void Reset() { Generation++; Balance = Equity = 0; ReceivedAt = double.NegativeInfinity; Status = "Loading..."; }
        public void Apply(int generation, double balance, double equity, double now)
        {
            if (generation != Generation) return;
            Balance = balance; Equity = equity; ReceivedAt = now; Status = "Ready";
        }
        public void Fail(int generation) { if (generation == Generation) Status = "Unavailable"; }
    }
}
