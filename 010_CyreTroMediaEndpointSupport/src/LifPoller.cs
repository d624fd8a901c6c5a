/*
 * Polls an OAuth handler for a token with a device code. It stops when the handler reports
 * completion or failure, or when Dispose cancels the shared token source. Each round awaits
 * PollForToken and then sleeps. A slow-down instruction lengthens every later sleep, and the delay
 * goes through the overridable Sleep.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.MediaEndpoint.Support
{
    public class LifPoller : IDisposable
    {
        private const int kInitialRateMilliseconds = 1000;
        private static int kSlowDownIncrement = 1000;
        private readonly IOAuthLoginHandler handler;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly int initialRate;

        public LifPoller(IOAuthLoginHandler handler, int initialRate = kInitialRateMilliseconds)
        {
            this.handler = handler;
            cancellationTokenSource = new CancellationTokenSource();
            this.initialRate = initialRate;
        }

        public async Task<OAuthToken> Poll(string deviceCode)
        {
            // The interval only grows. Starting from 1000 ms, two SlowDown replies make every
            // following sleep 3000 ms. PollAgain, and any other value, falls through the switch
            // and sleeps at the current interval.
            var sleepTimespan = initialRate;
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                var pollResult = await handler.PollForToken(deviceCode, cancellationTokenSource.Token);
                switch (pollResult.Item1)
                {
                    case OAuth.EPollingInstruction.Complete:
                        return pollResult.Item2;

                    case OAuth.EPollingInstruction.SlowDown:
                        sleepTimespan += kSlowDownIncrement;
                        break;

                    case OAuth.EPollingInstruction.Failed:
                        throw new LifPollerException();
                }

                await Sleep(sleepTimespan);
            }

            // The loop ends only once cancellation is requested, so this line ends the call with
            // an exception rather than reaching the null return below.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();

            return null;
        }

        protected virtual Task Sleep(int milliseconds)
        {
            // The delay takes no token, so a sleep that has already started runs to its end before
            // the loop sees a cancellation.
            return Task.Delay(milliseconds);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
        }
    }
}
