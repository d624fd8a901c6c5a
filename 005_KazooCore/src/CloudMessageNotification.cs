namespace Kazoo.Core
{
    /// <summary>
    /// Class used as a way keeping track of dismised registration messages.
    /// </summary>
    public class CloudMessageNotification : MessageNotification
    {
        /// <summary>
        /// Exists as a separate type so registration messages can be told apart from other
        /// notifications.
        /// </summary>
        public CloudMessageNotification(object aSender, EMessageNotificationType aType, EMessageNotification aMessage) : base(aSender, aType, aMessage)
        {
        }

        public CloudMessageNotification(object aSender, EMessageNotificationType aType, EMessageNotification aMessage, params object[] aParams) : base(aSender, aType, aMessage, aParams)
        {
        }
    }
}
