/*
 * Turns a link term into a command that publishes a MessageLink carrying that term on the
 * MvvmCross messenger when it runs.
 */
using System;
using System.Globalization;
using System.Windows.Input;

using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.ValueConverters
{
    public class LinkValueConverter : MvxValueConverter<string, ICommand>
    {
        protected override ICommand Convert(string aLinkTerm, Type targetType, object aParameter, CultureInfo culture)
        {
            // The messenger is resolved when the command executes, not at conversion, so binding
            // alone publishes nothing.
            return new MvxCommand(() =>
            {
                IMvxMessenger messenger = Mvx.Resolve<IMvxMessenger>();
                MessageLink msg = new MessageLink(this, aLinkTerm);
                messenger.Publish(msg);
            });
        }
    }
}
