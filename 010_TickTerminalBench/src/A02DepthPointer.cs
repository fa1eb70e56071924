/*
 * Claims pointer clicks over the chart's depth lane on live BYBIT charts and forwards left clicks
 * to the controller. Raycast and OnPointerClick both go through Hit. Hit rejects the point when
 * the component is inactive, a chart, camera or controller is missing, the lane has no width, the
 * market is not a live BYBIT market, or the point is over a panel. Otherwise it maps the point to
 * chart-world space and tests it against the lane. Bind runs every frame and again before each
 * click, so the controller always holds the current symbol, environment, chart and session.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TickTerminalBench
{
    // Container-scoped collider fixed to the chart-owned liquidity lane. It
    // intentionally does not extend into the price-axis maximum, so the existing
    // depth-reset drag remains owned by DepthRenderer.
    [RequireComponent(typeof(DepthRenderer))]
    public sealed class A02DepthPointer : BaseRaycaster, IPointerClickHandler
    {
        public DepthRenderer Depth;
        public TradeOverlayRenderer Host;
        public A02UnityController Controller;

        public override Camera eventCamera => Camera.main;
        public bool IsBybitChart
        {
            get
            {
                return Host?.trade?.market?.HasActiveSymbol == true
                    && !Host.trade.market.IsOfflineTraining
                    && Host.trade.market.CurrentInstrument.Venue.Exchange == "BYBIT";
            }
        }

        public bool Hit(Vector2 position)
        {
            // A right edge at or left of the left edge means the lane has no width, so nothing can
            // hit it.
            if (!isActiveAndEnabled || Depth?.chart == null || eventCamera == null || !IsBybitChart || Depth.LiquidityRightX <= Depth.LiquidityLeftX || Controller == null)
                return false;
            if (Controller.PointerOverPanel(position))
                return false;
            Vector2 world = Depth.chart.ScreenToChartWorld(new Vector3(position.x, position.y, 0f));
            // The left bound is the smaller of OutputX and LiquidityLeftX. With OutputX 8,
            // LiquidityLeftX 10 and LiquidityRightX 12, x values from 8 to 12 inside the price
            // rect count as hits.
            return world.x >= Mathf.Min(Depth.chart.OutputX, Depth.LiquidityLeftX)
                && world.x <= Depth.LiquidityRightX
                && world.y >= Depth.chart.PriceRect.yMin
                && world.y <= Depth.chart.PriceRect.yMax;
        }

        void Bind()
        {
            if (Controller == null || Host?.trade?.market == null) return;
            MarketSimulator m = Host.trade.market;
            if (!IsBybitChart)
            {
                // An ineligible chart is bound with a null symbol and environment and session 0.
                Controller.BindChart(null, null, Depth.chart, 0);
                return;
            }
            Lynx.Trading.InstrumentKey key = m.CurrentInstrument;
            // Any environment other than Mainnet or Testnet maps to null.
            string environment = key.Venue.Environment == Lynx.Trading.ExchangeEnvironment.Mainnet
                ? "mainnet"
                : key.Venue.Environment == Lynx.Trading.ExchangeEnvironment.Testnet ? "testnet" : null;
            // Only LINEAR market types pass a symbol; all others bind a null symbol.
            Controller.BindChart(
                key.MarketType == "LINEAR" ? key.Symbol : null,
                environment,
                Depth.chart,
                m.GetChartSessionId(key));
        }
        void Update()
        {
            // The same screen position can own different price-time coordinates after TF/symbol changes.
            Bind();
        }

        public override void Raycast(PointerEventData data, List<RaycastResult> results)
        {
            if (!Hit(data.position)) return;
            // Using the current count as the index places this hit after any results already
            // gathered.
            results.Add(new RaycastResult
            {
                gameObject = gameObject,
                module = this,
                index = results.Count,
                distance = 0f,
                screenPosition = data.position,
                worldPosition = (Vector3)Depth.chart.ScreenToChartWorld(data.position)
            });
        }
        public void OnPointerClick(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || !Hit(data.position)) return;
            // Rebinding here gives the controller the current symbol and session before it handles
            // the click.
            Bind();
            Debug.Log("A02 input pointer click target=" + gameObject.name
                + " active=" + isActiveAndEnabled
                + " count=" + data.clickCount);
            Controller.DepthPointerClick(data.position, data.clickCount,
                Host == null ? "Depth host missing" : Host.A02PointerBlockReason(data.position));
        }
    }
}
