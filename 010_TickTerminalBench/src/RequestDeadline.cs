/*
 * Races a cancellable operation against a timer. If the timer wins, the operation's token is
 * cancelled and a TimeoutException is thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TickTerminalBench
{
    // One bounded deadline for a cancellable private request. On timeout the
    // operation's token is cancelled; late failures remain observed instead of
    // unobserved.
    public static class RequestDeadline
    {
        public static async Task<T> RunAsync<T>(Func<CancellationToken,Task<T>> operation,int timeoutMs)
        {
            using var cancel=new CancellationTokenSource();
            var work=operation(cancel.Token);
            if(await Task.WhenAny(work,Task.Delay(timeoutMs))==work)return await work;
            // ObserveLateAsync is not awaited; it awaits the abandoned task and swallows its
            // eventual exception.
            cancel.Cancel();ObserveLateAsync(work);
            throw new TimeoutException("Private request deadline exceeded");
        }
        private static async Task ObserveLateAsync<T>(Task<T> task){try{await task;}catch(Exception){}}
    }
}
