/*
 * A feed adapter that fills one TrainingCaptureBuffer while a training clip is recorded. The
 * recorder pumps it each frame, drops the capture once it has failed, and seals the buffer with
 * Pending before disposing it.
 */
using System;

internal interface ITrainingCaptureSource : IDisposable
{
    bool Failed { get; }
    bool Pending { get; }
    void Pump();
}
