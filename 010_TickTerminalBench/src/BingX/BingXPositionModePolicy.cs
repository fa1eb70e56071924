/*
 * Maps a one-way or hedge position mode to the side fields BingX orders and leverage requests
 * expect. Every factory returns one of the two shared instances.
 */
using System; using System.Collections.Generic; using Lynx.Trading;
namespace TickTerminalBench.BingX {
public sealed class BingXPositionModePolicy {
    public static readonly BingXPositionModePolicy OneWay=new BingXPositionModePolicy(BingXPositionMode.OneWay);
    public static readonly BingXPositionModePolicy Hedge=new BingXPositionModePolicy(BingXPositionMode.Hedge);
    public BingXPositionMode Mode { get; }
    private BingXPositionModePolicy(BingXPositionMode mode) { Mode=mode; }
    public static BingXPositionModePolicy ForMode(BingXPositionMode mode) {
        if (mode == BingXPositionMode.OneWay) return OneWay;
        if (mode == BingXPositionMode.Hedge) return Hedge;
        throw new ArgumentException("A known BingX position mode is required.", "mode");
    }
    public static BingXPositionModePolicy FromHedge(bool hedge) { return hedge?Hedge:OneWay; }
    public static BingXPositionModePolicy ParseDualSidePosition(string value) {
        if (value=="true") return Hedge;
        if (value=="false") return OneWay;
        throw new FormatException("Unknown BingX position mode.");
    }
    private static void ValidateSide(PositionSide side) { if (side!=PositionSide.Long && side!=PositionSide.Short) throw new ArgumentException("An explicit LONG or SHORT position is required.", "side"); }
    /// <summary>
    /// The side is checked even in one-way mode, where it is always reported as BOTH.
    /// </summary>
    public string NativePositionSide(PositionSide side) { ValidateSide(side); return Mode==BingXPositionMode.Hedge ? (side==PositionSide.Long?"LONG":"SHORT") : "BOTH"; }
    public string NativeLeverageSide(PositionSide side) { return NativePositionSide(side); }
    public Dictionary<string,string> OrderFields(PositionSide position, bool closing) {
        ValidateSide(position);
        // Closing flips the direction: closing a long sells and closing a short buys.
        bool buy = closing ? position==PositionSide.Short : position==PositionSide.Long;
        var fields=new Dictionary<string,string>{{"side",buy?"BUY":"SELL"},{"positionSide",NativePositionSide(position)}};
        // In hedge mode positionSide already names the position, so reduceOnly is added only in
        // one-way mode, where positionSide is BOTH.
        if (closing && Mode==BingXPositionMode.OneWay) fields.Add("reduceOnly","true");
        return fields;
    }
}}
