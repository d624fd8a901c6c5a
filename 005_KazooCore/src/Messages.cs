/*
 * Defines the messages posted through the MvvmCross messenger. Each carries its sender and a small
 * read-only payload such as a tile, room, term, location, view-model type or server name.
 * MessageNotification is built either from a predefined EMessageNotification with optional format
 * parameters, or from a common INotification. In the second case the text travels as CustomMessage
 * and the priority is mapped to a Kazoo notification type. IsShowing is the only property left
 * writable after construction.
 */
using System;
using System.ComponentModel;

using CyreTro.Os.App;
using MvvmCross.Plugins.Messenger;
using Kazoo.Core.Common.Notifications;

namespace Kazoo.Core
{
    /// <summary>
    /// Notification payload whose filled properties depend on which constructor built it.
    /// </summary>
    public class MessageNotification : MvxMessage
    {
        public MessageNotification(object aSender, EMessageNotificationType aType, EMessageNotification aMessage) : base(aSender)
        {
            Message = aMessage;
            Type = aType;
        }

        /// <summary>
        /// Params is set only here; the other constructors leave it null.
        /// </summary>
        public MessageNotification(object aSender, EMessageNotificationType aType, EMessageNotification aMessage, params object[] aParams) : this(aSender, aType, aMessage)
        {
            Params = aParams;
        }

        /// <summary>
        /// Used only by FromINotification. Message is fixed to Custom, and the text is kept in
        /// CustomMessage together with the source's options, expiry and interaction callback.
        /// </summary>
        private MessageNotification(object aSender, EMessageNotificationType type, string customMessage, ENotificationOptions options, TimeSpan expiry, Action<INotification> onInteraction) : base(aSender)
        {
            Message = EMessageNotification.Custom;
            CustomMessage = customMessage;
            Type = type;
            Options = options;
            Expiry = expiry;
            OnInteraction = onInteraction;
        }

        public EMessageNotification Message { get; private set; }
        public EMessageNotificationType Type { get; private set; }
        public object[] Params { get; private set; }
        public bool IsShowing { get; set; }

        /// <summary>
        /// The notification's Publisher becomes the sender. Its Priority is mapped first, so an
        /// unmapped priority throws before any message is created.
        /// </summary>
        public static MessageNotification FromINotification(INotification notification)
        {
            var type = MapCommonNotificationPriorityToKazoo(notification.Priority);
            return new MessageNotification(notification.Publisher, type, notification.Message, notification.Options,
                notification.Expiry, notification.OnInteraction);
        }

        public string CustomMessage { get; private set; }
        public ENotificationOptions Options { get; private set; }
        /// <summary>
        /// Expiry is nullable and only the conversion path sets it. Messages built from a
        /// predefined EMessageNotification leave Expiry, CustomMessage and OnInteraction null.
        /// </summary>
        public TimeSpan? Expiry { get; private set; }
        public Action<INotification> OnInteraction { get; private set; }

        /// <summary>
        /// Maps Information, Warning and Error one to one onto Info, Warning and Error. Any other
        /// value throws InvalidEnumArgumentException.
        /// </summary>
        private static EMessageNotificationType MapCommonNotificationPriorityToKazoo(ENotificationPriority priority)
        {
            switch (priority)
            {
                case ENotificationPriority.Information:
                    return EMessageNotificationType.Info;
                case ENotificationPriority.Warning:
                    return EMessageNotificationType.Warning;
                case ENotificationPriority.Error:
                    return EMessageNotificationType.Error;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
    }

    public class MessageTileSet : MvxMessage
    {
        public MessageTileSet(object aSender, ITile aTile) : base(aSender)
        {
            Tile = aTile;
        }

        public ITile Tile { get; private set; }
    }

    public class MessageShowDrawer : MvxMessage
    {
        public MessageShowDrawer(object aSender) : base(aSender) { }
    }

    public class MessageLink : MvxMessage
    {
        public MessageLink(object aSender, string aTerm) : base(aSender)
        {
            Term = aTerm;
        }

        public string Term { get; private set; }
    }

    public class MessageRoomSet : MvxMessage
    {
        public MessageRoomSet(object aSender, IStandardRoom aRoom) : base(aSender)
        {
            Room = aRoom;
        }

        public IStandardRoom Room { get; private set; }
    }

    /// <summary>
    /// Unlike MessageRoomSet and MessageGroup, this names the room by string rather than carrying
    /// an IStandardRoom.
    /// </summary>
    public class MessageRequestRoomName : MvxMessage
    {
        public MessageRequestRoomName(object aSender, string aRoom)
            : base(aSender)
        {
            Room = aRoom;
        }

        public string Room { get; private set; }
    }

    public class MessageGroup : MvxMessage
    {
        public MessageGroup(object aSender, IStandardRoom aRoom)
            : base(aSender)
        {
            Room = aRoom;
        }

        public IStandardRoom Room { get; private set; }
    }

    public class MessageRequestBrowseLocation : MvxMessage
    {
        public MessageRequestBrowseLocation(object sender, string aLocation)
            : base(sender)
        {
            Location = aLocation;
        }

        public string Location { get; private set; }
    }

    /// <summary>
    /// Carries the System.Type of the requested view model, not an instance.
    /// </summary>
    public class MessageRequestViewModel : MvxMessage
    {
        public MessageRequestViewModel(object sender, Type aViewModel)
            : base(sender)
        {
            ViewModel = aViewModel;
        }

        public Type ViewModel { get; private set; }
    }

    public class MessageRequestMediaServer : MvxMessage
    {
        public MessageRequestMediaServer(object sender, string aServer)
            : base(sender)
        {
            Server = aServer;
        }

        public string Server { get; private set; }
    }

    /// <summary>
    /// Identifies the tile by string, whereas MessageTileSet carries the ITile itself.
    /// </summary>
    public class MessageRequestSelectTile : MvxMessage
    {
        public MessageRequestSelectTile(object aSender, string aTile) : base(aSender)
        {
            Tile = aTile;
        }

        public string Tile { get; private set; }
    }
} // namespace Kazoo.Core
