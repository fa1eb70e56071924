/*
 * Shared palette for the terminal interface, built from 0–255 channel values. Rgb divides each
 * channel by 255, so 255 becomes 1.0 and 0 becomes 0, while alpha is passed through as a 0–1
 * fraction and defaults to opaque.
 */
using UnityEngine;

namespace TickTerminalBench
{
    public static class TerminalTheme
    {
        public static readonly Color Background = Rgb(13, 16, 18), Panel = Rgb(24, 28, 31), PanelDark = Rgb(18, 21, 24), Grid = Rgb(47, 55, 60, .55f);
        public static readonly Color Text = Rgb(210, 218, 220), Muted = Rgb(120, 132, 138), Green = Rgb(62, 205, 137), Red = Rgb(235, 82, 103), Amber = Rgb(236, 184, 89), Blue = Rgb(78, 161, 255), Orange = Rgb(255, 125, 82);
        public static readonly Color BuyTickGlow = Rgb(0, 174, 255, 0.38f), BuyTick = Rgb(0, 238, 255), BuyTickCore = Rgb(218, 255, 255);
        public static readonly Color SellTick = Rgb(255, 199, 55), SellTickCore = Rgb(255, 149, 18);
        public static readonly Color BuyCandle = Rgb(0, 218, 245, .58f), SellCandle = Rgb(236, 166, 45, .42f);
        public static Color Rgb(byte r, byte g, byte b, float a = 1f) { return new Color(r / 255f, g / 255f, b / 255f, a); }
    }
}
