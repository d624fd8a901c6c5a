using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using CyreTro.Os.JalleNex.DeviceAssociation;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class AccountTests
    {
        // The tab's web view: the sign-in page, the form posted, the address it is sent to.
        private static Uri SignIn(string aLoginUrl, string aEmail, string aPassword)
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                Assert.Contains("<form", client.GetStringAsync(aLoginUrl).Result);
                var reply = client.PostAsync(aLoginUrl, new FormUrlEncodedContent(new Dictionary<string, string> { { "username", aEmail }, { "password", aPassword } })).Result;
                Assert.Equal(HttpStatusCode.Found, reply.StatusCode);
                return reply.Headers.Location;
            }
        }

        private static ECloudAssociationState? State(SettingsLinnLabsTabViewModel aTab, string aProductId)
        {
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
                var main = run.Shown<KazooViewModel>();
                run.Mock("network add player 2002 Kitchen Kitchen\nnetwork 2002 attributes Info Volume Cloud\nnetwork 2002 internet " + run.Internet.BaseUrl + "\nwait");
                run.On(() => main.CommandSettings.Execute(null));
                var settings = run.Shown<SettingsTabbedViewModel>();
                run.Until(() => settings.Tabs.OfType<SettingsLinnLabsTabViewModel>().Any(), "services tab");
                var tab = run.On(() => settings.Tabs.OfType<SettingsLinnLabsTabViewModel>().Single());
                run.Until(() => !tab.IsLoggedIn && !string.IsNullOrEmpty(tab.LoginUrl), "sign-in page");

                var redirect = SignIn(run.On(() => tab.LoginUrl), "listener@vendor.example", "hifi");
                Assert.True(run.On(() => tab.Finish(redirect)));
                run.Until(() => tab.IsLoggedIn && tab.Email == "listener@vendor.example", "signed in");
                run.Until(() => State(tab, "1001") == ECloudAssociationState.NotPresent && State(tab, "4242") == ECloudAssociationState.NotPresent
                                && State(tab, "2002") == ECloudAssociationState.NotAssociated, "account and network players");

                run.On(() => tab.Devices.First(d => d.ProductId == "2002")).Associate().Wait(10000);
                run.Until(() => State(tab, "2002") == (ECloudAssociationState.Associated | ECloudAssociationState.ToCurrentUser), "2002 associated");

                run.On(() => tab.Devices.First(d => d.ProductId == "4242")).Disassociate().Wait(10000);
                run.On(() => tab.CommandRefresh.Execute(null));
                run.Until(() => State(tab, "4242") == null, "4242 disassociated");

                run.On(() => tab.CommandLogout.Execute(null));
                run.Until(() => !tab.IsLoggedIn && !tab.Devices.Any(d => d.AssociationState.Value.HasFlag(ECloudAssociationState.ToCurrentUser)), "signed out");
            }
        }
    }
}
