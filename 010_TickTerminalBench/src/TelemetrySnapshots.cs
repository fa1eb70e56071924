/*
 * Immutable counter snapshots from the logging writers. For the file writer, Pending is enqueued
 * minus written minus errors, floored at 0: for example, 100, 90 and 3 give 7.
 */
using System;namespace TickTerminalBench{
public readonly struct TelemetryWriterSnapshot{public TelemetryWriterSnapshot(int pending,int maxDepth,long dropped,long written,long batches,long errors,double lastBatchMs){Pending=pending;MaxDepth=maxDepth;Dropped=dropped;Written=written;Batches=batches;Errors=errors;LastBatchMs=lastBatchMs;}
 public int Pending{get;} public int MaxDepth{get;} public long Dropped{get;} public long Written{get;} public long Batches{get;} public long Errors{get;} public double LastBatchMs{get;}}
public readonly struct TelemetryFileWriterSnapshot{public TelemetryFileWriterSnapshot(long enqueued,long written,long errors,long fileLength,DateTime lastWriteUtc){Enqueued=enqueued;Written=written;Errors=errors;FileLength=fileLength;LastWriteUtc=lastWriteUtc;}
 public long Enqueued{get;} public long Written{get;} public long Errors{get;} public long Pending=>Math.Max(0,Enqueued-Written-Errors); public long FileLength{get;} public DateTime LastWriteUtc{get;}}
}
