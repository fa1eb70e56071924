/*
 * Tracks the latest requested price for moving an order line, giving each request a revision
 * number.
 */
namespace TickTerminalBench
{
    public sealed class LimitMoveIntent
    {
        public bool Running;
        public bool Unconfirmed;
        public float Price { get; private set; }
        public int Revision { get; private set; }
        public void Propose(float price) { Price = price; Revision++; Unconfirmed = false; }
        /// <summary>
        /// Any difference counts as newer, so a sent revision of 3 against a current 5 returns
        /// true; Revision starts at 0.
        /// </summary>
        public bool HasNewer(int sentRevision) { return Revision != sentRevision; }
    }
}
