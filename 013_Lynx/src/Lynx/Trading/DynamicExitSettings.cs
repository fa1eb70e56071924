/*
 * Immutable set of trailing and decay exit parameters, fixed at construction. The constructor's
 * arguments map to the fields in order, and their ranges are not checked here.
 */
namespace Lynx.Trading;

public readonly struct DynamicExitSettings
{
    public readonly bool Trailing;
    public readonly float ActivationPercent;
    public readonly float DistancePercent;
    public readonly bool Decay;
    public readonly float DelaySeconds;
    public readonly float TargetPercent;
    public readonly float DurationSeconds;

    public DynamicExitSettings(bool trailing,float activation,float distance,bool decay,float delay,float target,float duration)
    {
        Trailing=trailing;ActivationPercent=activation;DistancePercent=distance;Decay=decay;DelaySeconds=delay;TargetPercent=target;DurationSeconds=duration;
    }
}
