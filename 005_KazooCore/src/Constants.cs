namespace Kazoo.Core
{
    public static class Constants
    {
        /// <summary>
        /// Streaming service actions as they are tracked.
        /// </summary>
        public enum EStreamingServiceAction
        {
            Logout
        }
    }
}
