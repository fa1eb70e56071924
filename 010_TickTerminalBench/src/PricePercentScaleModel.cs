/*
 * Computes horizontal price-grid lines for a chart viewport as fractions from 0 (visible minimum)
 * to 1 (visible maximum), spaced by a percentage of the last price. BuildStaticGrid counts whole
 * steps outward from an anchor point in the viewport, while BuildMarkers places lines at
 * whole-percent offsets from the last price and also reports each line's price. Both return a new
 * list, empty when the price, range, step or line cap is invalid.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    public readonly struct PricePercentScaleMarker
    {
        public readonly int Percent;
        public readonly float Price;
        public readonly float Position01;

        public PricePercentScaleMarker(int percent, float price, float position01)
        {
            Percent = percent;
            Price = price;
            Position01 = position01;
        }
    }

    public static class PricePercentScaleModel
    {
        // Visual-only. This deliberately has zero side effects.
        // anchor01: 0 = visible min, 1 = visible max, 0.5 = viewport center.
        public static List<StaticGridLine> BuildStaticGrid(
            float lastPrice,
            float visibleMinPrice,
            float visibleMaxPrice,
            float anchor01 = 0.5f,
            int percentStep = 1,
            int maxLines = 240)
        {
            var result = new List<StaticGridLine>();
            if (lastPrice <= 0f || visibleMaxPrice <= visibleMinPrice || percentStep <= 0 || maxLines <= 0)
                return result;

            float visibleRange = visibleMaxPrice - visibleMinPrice;
            // One step is percentStep percent of lastPrice, expressed as a fraction of the visible
            // range; with lastPrice 100, percentStep 1 and a range of 10, stepPrice is 1 and
            // normalizedStep is 0.1.
            float stepPrice = lastPrice * 0.01f * percentStep;
            float normalizedStep = stepPrice / visibleRange;
            if (normalizedStep <= 0f || float.IsNaN(normalizedStep) || float.IsInfinity(normalizedStep))
                return result;

            anchor01 = Math.Max(0f, Math.Min(1f, anchor01));
            // first and last are the lowest and highest step counts from the anchor that still
            // land inside 0..1. With anchor 0.5 and normalizedStep 0.1 they come out near -5 and
            // 5, giving 11 lines; an index that float rounding pushes just outside is dropped by
            // the range check in the loop.
            int first = (int)Math.Ceiling((0f - anchor01) / normalizedStep);
            int last = (int)Math.Floor((1f - anchor01) / normalizedStep);

            int count = last - first + 1;
            // When the viewport holds more steps than maxLines, the window becomes maxLines
            // indices centred on the anchor, for example -120..119 for 240. Indices outside 0..1
            // are still skipped, so an anchor near an edge yields fewer than maxLines lines.
            if (count > maxLines)
            {
                int center = maxLines / 2;
                first = -center;
                last = maxLines - center - 1;
            }

            for (int signedStep = first; signedStep <= last; signedStep++)
            {
                float position01 = anchor01 + signedStep * normalizedStep;
                if (position01 < 0f || position01 > 1f)
                    continue;

                result.Add(new StaticGridLine(signedStep, position01));
            }

            result.Sort((a, b) => a.Position01.CompareTo(b.Position01));
            return result;
        }

        public static List<PricePercentScaleMarker> BuildMarkers(
            float lastPrice,
            float visibleMinPrice,
            float visibleMaxPrice,
            int percentStep = 1)
        {
            var result = new List<PricePercentScaleMarker>();
            if (lastPrice <= 0f || visibleMaxPrice <= visibleMinPrice || percentStep <= 0)
                return result;

            // Visible bounds become percent offsets from the last price, then snap inward to
            // multiples of percentStep. With lastPrice 100, view 97..104 and step 2, the range is
            // -3%..4% and the markers are -2, 0, 2 and 4 percent, the last at position (104 - 97)
            // / 7 = 1.
            float minPercent = (visibleMinPrice - lastPrice) / lastPrice * 100f;
            float maxPercent = (visibleMaxPrice - lastPrice) / lastPrice * 100f;

            int firstPercent = (int)Math.Ceiling(minPercent / percentStep) * percentStep;
            int lastPercent = (int)Math.Floor(maxPercent / percentStep) * percentStep;

            for (int percent = firstPercent; percent <= lastPercent; percent += percentStep)
            {
                float price = lastPrice * (1f + percent / 100f);
                float position01 = (price - visibleMinPrice) / (visibleMaxPrice - visibleMinPrice);
                if (position01 < 0f || position01 > 1f)
                    continue;

                result.Add(new PricePercentScaleMarker(percent, price, position01));
            }

            return result;
        }

        public readonly struct StaticGridLine
        {
            public readonly int StepFromAnchor;
            public readonly float Position01;
            public readonly bool IsMajor;

            public StaticGridLine(int stepFromAnchor, float position01)
            {
                StepFromAnchor = stepFromAnchor;
                Position01 = position01;
                // Every fifth step is major on both sides of the anchor, since in C# -5 % 5 is 0;
                // the anchor line itself is major.
                IsMajor = stepFromAnchor % 5 == 0;
            }
        }
    }
}
