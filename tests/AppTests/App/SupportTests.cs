/*
 * Drives the support features end to end through AppRun: problem tickets filed from the settings
 * screen, the product-registration prompt and register page, and crash reports. The helpers chain
 * in order: SettingsTab opens settings from the main screen, RequestTicket uses the app tab's
 * ticket command, ProblemTicket waits until tickets are allowed, and FillIn walks the form from
 * invalid to submittable. Results are read back over HttpClient from the run's Internet web
 * services. Poll retries reads whose data arrives after the app's call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using CyreTro.Os.App;
using Kazoo.Core;
using MvvmCross.Platform;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.App
{
    public class SupportTests
    {
        // The settings screen opened from the main screen, once it has its tab of type T.
        internal static T SettingsTab<T>(AppRun aRun)
        {
            // Settings tabs can appear after the screen is shown, so the method waits for a tab of
            // T before taking it; Single throws if two such tabs exist.
            var main = aRun.Shown<KazooViewModel>();
            aRun.On(() => main.CommandSettings.Execute(null));
            var settings = aRun.Shown<SettingsTabbedViewModel>();
            aRun.Until(() => settings.Tabs.OfType<T>().Any(), typeof(T).Name + " tab");
            return aRun.On(() => settings.Tabs.OfType<T>().Single());
        }

        private static RequestTicketViewModel RequestTicket(AppRun aRun)
        {
            var tab = SettingsTab<SettingsAppTabViewModel>(aRun);
            aRun.On(() => tab.CommandRequestTicket.Execute(null));
            return aRun.Shown<RequestTicketViewModel>();
        }

        private static SubmitTicketViewModel ProblemTicket(AppRun aRun, RequestTicketViewModel aRequest)
        {
            // Both the view model's flag and the command's CanExecute must be true; the first
            // ticket test shows an offered update keeps them false until a feed override is set.
            aRun.Until(() => aRequest.CanCreateTicket && aRequest.CommandCreateProblemTicket.CanExecute(null), "tickets allowed");
            aRun.On(() => aRequest.CommandCreateProblemTicket.Execute(null));
            return aRun.Shown<SubmitTicketViewModel>();
        }

        private static void FillIn(AppRun aRun, SubmitTicketViewModel aForm)
        {
            aRun.On(() =>
            {
                // The forename is padded with spaces; the first ticket test expects it back
                // trimmed in the settings.
                aForm.Forename = " Ann ";
                aForm.Surname = "Smith";
                aForm.Email = "ann@mail";
                aForm.Comments = "The kitchen drops out at night";
            });
            // An email address without a domain suffix must leave the form Invalid, with
            // EmailValid false and submit disabled; adding the suffix must move it to CanSubmit.
            Assert.Equal(SubmitTicketViewModel.ESubmitTicketState.Invalid, aRun.On(() => aForm.State));
            Assert.False(aRun.On(() => aForm.EmailValid || aForm.CommandSubmitTicket.CanExecute(null)));
            aRun.On(() => aForm.Email = "ann@mail.example");
            Assert.True(aRun.On(() => aForm.State == SubmitTicketViewModel.ESubmitTicketState.CanSubmit && aForm.CommandSubmitTicket.CanExecute(null)));
        }

        private static JObject Ticket(AppRun aRun, string aId)
        {
            using (var client = new HttpClient())
            {
                // Blocks on .Result to fetch the stored ticket's JSON by id from the ticket
                // service.
                return JObject.Parse(client.GetStringAsync(aRun.Internet.Url("www.vendor.example") + "api/ticket-requests/" + aId).Result);
            }
        }

        // What a web service holds, once it holds something (10 s at most).
        private static JToken Poll(Func<JToken> aRead)
        {
            // Poll reads every 20 ms until the token has children or 10 seconds pass. On timeout
            // it returns the last, empty value, so the caller's assertion fails. Example: three
            // empty reads followed by one element return after about 60 ms.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            JToken value;
            while (!(value = aRead()).Any() && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(20);
            }
            return value;
        }

        // A29: without mocking the app's ticket client files a problem ticket at the ticket service
        // once tickets are allowed (the offered app update forbids them until the feed override
        // allows any), with the checked details and the app's logs, and confirms its id.
        [Fact]
        public void AProblemTicketIsFiledWithTheAppsLogsAndConfirmed()
        {
            // Without mocking, the real ticket client talks to the web service; the next test
            // instead scripts the outcome with ticketing mock commands.
            using (var run = new AppRun(aMocking: false))
            {
                var main = run.Shown<KazooViewModel>();
                // Waiting for the update offer first ensures that the disabled state asserted next
                // is caused by it.
                run.Until(() => main.UpdateAvailable, "update offered");
                var request = RequestTicket(run);
                Assert.False(run.On(() => request.CanCreateTicket || request.CommandCreateProblemTicket.CanExecute(null)));
                // Pointing the feed override at the overrides file is what lets ProblemTicket's
                // wait pass.
                run.On(() => run.Model.Settings.FeedOverride = run.Internet.Url("cloud.vendor.example") + "applications/kazoo/overrides.json");

                var form = ProblemTicket(run, request);
                FillIn(run, form);
                // The trimmed forename reaches the settings once the form is filled, before
                // submission.
                Assert.Equal("Ann", run.On(() => run.Model.Settings.UserForename));
                run.On(() => form.CommandSubmitTicket.Execute(null));

                var created = run.Shown<TicketCreatedViewModel>();
                Assert.Equal(SubmitTicketViewModel.ESubmitTicketState.Submitted, run.On(() => form.State));
                var ticket = Ticket(run, run.On(() => created.TicketId));
                Assert.Equal("problem", (string)ticket["type"]);
                Assert.Equal("ann@mail.example", (string)ticket["email"]);
                Assert.Equal("The kitchen drops out at night", (string)ticket["comments"]);
                // The ticket must carry the app log, which contains its init entry, as well as a
                // settings entry.
                Assert.Contains("Application.Init", (string)ticket["logs"]["app"]);
                Assert.NotNull(ticket["logs"]["settings"]);
                run.On(() => created.CommandDone.Execute(null));
                run.Until(() => !run.Host.Presenter.Shown.Contains(created), "confirmation closed");
            }
        }

        // A29: a refused ticket can be sent again; once the ticket is created the current room's
        // player with the debug service is asked for its log, which it posts for that ticket.
        [Fact]
        public void ARefusedTicketCanBeSentAgainAndTheRoomsDebugPlayerSendsItsLog()
        {
            using (var run = new AppRun())
            {
                // The player gives the app a current room, and that room's player is asked for its
                // log once the ticket exists.
                run.Mock("network add player p1 Kitchen \"Kitchen DS\"\nnetwork p1 internet " + run.Internet.BaseUrl + "\nwait");
                run.Until(() => run.Model.Room.Value.Room?.Name == "Kitchen", "Kitchen current");
                var form = ProblemTicket(run, RequestTicket(run));
                FillIn(run, form);

                run.On(() => form.CommandSubmitTicket.Execute(null));
                // The mock answers this submission with an error, so the form must reach
                // SubmitFailed with that message.
                run.Mock("ticketing error \"service unavailable\"");
                run.Until(() => form.State == SubmitTicketViewModel.ESubmitTicketState.SubmitFailed, "refused");
                Assert.Equal("service unavailable", run.On(() => form.FailureMessage));

                // The ticket service's answer to the second try, relayed by the mocking server.
                string id;
                using (var client = new HttpClient())
                {
                    // A ticket is posted directly so that the service holds a real id; the mocked
                    // success then names that ticket, and the device log attaches to it.
                    var reply = client.PostAsync(run.Internet.Url("www.vendor.example") + "api/ticket-requests",
                        new StringContent("{\"installId\":\"i\",\"email\":\"ann@mail.example\",\"comments\":\"c\"}")).Result;
                    id = (string)JObject.Parse(reply.Content.ReadAsStringAsync().Result)["id"];
                }
                run.Mock("ticketing success https://www.vendor.example/api/ticket-requests/" + id);
                run.On(() => form.CommandSubmitTicket.Execute(null));

                var created = run.Shown<TicketCreatedViewModel>();
                Assert.Equal(id, run.On(() => created.TicketId));
                // The player posts its log after the ticket is created, asynchronously, so Poll
                // waits for deviceLogs to fill.
                var logs = Poll(() => Ticket(run, id)["deviceLogs"]);
                Assert.Equal("p1", (string)logs.Single()["udn"]);
                Assert.StartsWith("Kitchen DS in Kitchen", (string)logs.Single()["log"]);
            }
        }

        // A30: a due contact with the house's products brings the registration prompt when the
        // main screen shows; closing it unfinished reminds later; the register page asks again.
        [Fact]
        public void TheRegistrationPromptRemindsLaterAndTheRegisterPageShowsTheServicesPage()
        {
            var folder = Path.Combine(Path.GetTempPath(), "kazoo-a30-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The seeded next contact date has already passed, so a registration contact is due at
            // start.
            File.WriteAllText(Path.Combine(folder, "Settings.json"), "{\"NextRegistrationContactDate\":\"2020-01-01T00:00:00\"}");
            const string kPage = "https://www.vendor.example/api/product-registrations/register?id=";
            try
            {
                using (var run = new AppRun(folder))
                {
                    var main = run.Shown<KazooViewModel>();
                    // The posted job's nextContact is one day ahead, and the "s" format has no
                    // offset, so "Z" marks it as UTC. remindmelater makes closing the prompt
                    // unfinished count as a reminder.
                    run.Mock("registration post {\"url\":\"" + kPage + "7\",\"nextContact\":\"" + DateTime.UtcNow.AddDays(1).ToString("s") + "Z\"}\nregistration remindmelater true\n" +
                             "network add player p1 Kitchen \"Kitchen DS\"\nwait");
                    run.Until(() => run.Model.Registration.Action.Value.Url == kPage + "7", "registration job");
                    // The job is awaited before Resume, so the prompt appears as the main screen
                    // shows.
                    run.On(() => main.Resume());
                    var prompt = run.Shown<RegisterNotificationViewModel>();
                    Assert.Equal(kPage + "7", prompt.Url);

                    run.On(() => prompt.CommandClose.Execute(null));
                    // A next contact more than six days ahead, past the job's one day, shows the
                    // reminder set it. The cleared action URL shows the job was dropped.
                    run.Until(() => run.Model.Registration.Action.Value.Url == null && run.Model.Settings.NextRegistrationContactDate > DateTime.Now.AddDays(6)
                                    && !run.Host.Presenter.Shown.Contains(prompt), "reminded later");

                    // This job carries a different URL and a fixed nextContact, so the register
                    // page and the saved date can be told apart from the first job's.
                    run.Mock("registration post {\"url\":\"" + kPage + "8\",\"nextContact\":\"2030-01-01T00:00:00Z\"}");
                    var tab = SettingsTab<SettingsAppTabViewModel>(run);
                    run.On(() => tab.CommandRegister.Execute(null));
                    var page = run.Shown<RegisterViewModel>();
                    run.Until(() => page.Url == kPage + "8", "register page");
                    // Marking the page finished before closing it makes the saved date the posted
                    // nextContact, which is compared in UTC.
                    run.On(() => { page.CommandIsFinished.Execute(null); page.CommandClose.Execute(null); });
                    run.Until(() => !run.Host.Presenter.Shown.Contains(page), "register page closed");
                    Assert.Equal(new DateTime(2030, 1, 1), run.On(() => run.Model.Settings.NextRegistrationContactDate.ToUniversalTime()));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // A33: an exception on the app's thread is reported: saved in the data folder and posted to
        // the crash server.
        [Fact]
        public void AnExceptionOnTheAppsThreadIsSavedAndPostedToTheCrashServer()
        {
            using (var run = new AppRun())
            {
                run.Shown<KazooViewModel>();
                // The exception is thrown on the app's watchable thread, and nothing in the test
                // catches it.
                Mvx.Resolve<IWatchableThread>().Schedule(() => throw new InvalidOperationException("boom"));

                var crash = Path.Combine(run.DataFolder, "Kazoo.crash");
                run.Until(() => File.Exists(crash), "crash saved");
                // The saved crash file is JSON whose ExceptionDetails.Message holds the thrown
                // message.
                Assert.Equal("boom", (string)JObject.Parse(File.ReadAllText(crash))["ExceptionDetails"]["Message"]);
                using (var client = new HttpClient())
                {
                    // The report reaches the crash server asynchronously, so Poll waits for the
                    // report array to become non-empty.
                    var posted = Poll(() => JArray.Parse(client.GetStringAsync(run.Internet.Url("appreporting.example") + "api/report").Result));
                    Assert.Equal("boom", (string)posted.Single()["ExceptionDetails"]["Message"]);
                }
            }
        }
    }
}
