using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>The exact full fill of a BingX market entry, as observed by the stream (WS) or REST.</summary>
    public sealed class BingXMarketFill
    {
        public BingXMarketFill(ConnectionId connection, string symbol, string clientId, string orderId, PositionSide side,
            decimal quantity, decimal average, long received, string source)
        {
            Connection = connection; Symbol = symbol; ClientId = clientId; OrderId = orderId; Side = side;
            FilledQuantity = quantity; AverageFillPrice = average; Received = received; Source = source;
        }
        public ConnectionId Connection { get; }
        public string Symbol { get; }
        public string ClientId { get; }
        public string OrderId { get; }
        public PositionSide Side { get; }
        public decimal FilledQuantity { get; }
        public decimal AverageFillPrice { get; }
        /// <summary>Fills are matched from order rows, which carry no commission.</summary>
        public decimal Commission { get { return 0M; } }
        /// <summary>Only a FILLED order row is accepted as a market fill.</summary>
        public string RawOrderState { get { return "FILLED"; } }
        public string RawExecutionType { get { return Source; } }
        public long Received { get; }
        public string Source { get; }
    }
}
