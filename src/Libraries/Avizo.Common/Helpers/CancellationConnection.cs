using System.Threading;

namespace Maps.Avizo.Common.Helpers
{
    /// <summary>
    /// Cancellation shared by the commands sent to Amira-Avizo: cancelling aborts the commands in progress
    /// and hands a fresh token to the next ones.
    /// </summary>
    public static class CancellationConnection
    {
        private static readonly object sync = new object();
        private static CancellationTokenSource source = new CancellationTokenSource();

        public static CancellationToken GetToken()
        {
            lock (sync)
            {
                return source.Token;
            }
        }

        public static void Cancel()
        {
            lock (sync)
            {
                source.Cancel();
                source = new CancellationTokenSource();
            }
        }
    }
}
