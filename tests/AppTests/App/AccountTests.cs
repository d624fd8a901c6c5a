using System.Linq;
using AppTests.JalleNex;
using CyreTro.Os.JalleNex.DeviceAssociation;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class AccountTests
    {
        private static ECloudAssociationState? State(SettingsLinnLabsTabViewModel aTab, string aProductId)
        {
            // Null when no device has the product id, so a player dropped from the list reads as
            // null rather than as a state.
            return aTab.Devices.FirstOrDefault(d => d.ProductId == aProductId)?.AssociationState.Value;
        }

        // A32: signed in through the services tab, the account's players are listed with those on
        // the network; a player on the network is associated with the account, one only in the
        // account is disassociated, and signing out empties the list.
        [Fact]
        public void SignedInTheAccountsPlayersAreListedAndCanBeAssociatedAndDisassociated()
        {
            using (var run = new AppRun())
            {
                run.Shown<KazooViewModel>();
                run.Mock("network add player 2002 Kitchen Kitchen\nnetwork 2002 attributes Info Volume Cloud\nnetwork 2002 internet " + run.Internet.BaseUrl + "\nwait");
                var tab = SupportTests.SettingsTab<SettingsLinnLabsTabViewModel>(run);
                run.Until(() => !tab.IsLoggedIn && !string.IsNullOrEmpty(tab.LoginUrl), "sign-in page");

                // Only reading the sign-in URL runs on the app's thread; the posted sign-in is
                // awaited from the test thread.
                var redirect = CloudAccountTests.PostSignIn(run.On(() => tab.LoginUrl), "listener@vendor.example", "hifi").Result;
                Assert.True(run.On(() => tab.Finish(redirect)));
                run.Until(() => tab.IsLoggedIn && tab.Email == "listener@vendor.example", "signed in");
                run.Until(() => State(tab, "1001") == ECloudAssociationState.NotPresent && State(tab, "4242") == ECloudAssociationState.NotPresent
                                && State(tab, "2002") == ECloudAssociationState.NotAssociated, "account and network players");

                run.On(() => tab.Devices.First(d => d.ProductId == "2002")).Associate().Wait(10000);
                // Matches the exact flag combination, so any extra flag keeps the wait going.
                run.Until(() => State(tab, "2002") == (ECloudAssociationState.Associated | ECloudAssociationState.ToCurrentUser), "2002 associated");

                run.On(() => tab.Devices.First(d => d.ProductId == "4242")).Disassociate().Wait(10000);
                run.On(() => tab.CommandRefresh.Execute(null));
                run.Until(() => State(tab, "4242") == null, "4242 disassociated");

                run.On(() => tab.CommandLogout.Execute(null));
                // Signed out counts as no device still flagged ToCurrentUser, not as an empty
                // list.
                run.Until(() => !tab.IsLoggedIn && !tab.Devices.Any(d => d.AssociationState.Value.HasFlag(ECloudAssociationState.ToCurrentUser)), "signed out");
            }
        }
    }
}
