/*
 * SOLNOTECAten against the device stand-in on loopback. The telnet login prompts and line end are
 * hidden strings (aq) and stay empty, so every session stops at the login: these tests assert the
 * results the driver gives there.
 */
using System.Collections.Concurrent;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AtenTests
    {
        /// <summary>
        /// Each unanswered login fails after about one second because both the timeout and the
        /// check interval are set to 1. Every error string the driver reports is added to the given
        /// queue, so a test can count and read them.
        /// </summary>
        private static SOLNOTECAten driver(ConcurrentQueue<string> errors)
        {
            return new SOLNOTECAten { timeoutSeconds = 1, checkSeconds = 1, onError = errors.Enqueue };
        }

        [Fact]
        public void checkLoginTellsEmptyUserNothingListeningAndAnUnansweredLogin()
        {
            var aten = driver(new ConcurrentQueue<string>());
            int unit = Host.startUnit();
            // checkLogin returns a nullable bool. An empty user name gives false against a running
            // unit. The next two calls give null: one for a port with nothing listening, and one
            // for a unit whose login never matches within the timeout.
            Assert.False(aten.checkLogin("127.0.0.1", "", "secret", unit));
            Assert.Null(aten.checkLogin("127.0.0.1", "admin", "secret", Host.freePort()));
            Assert.Null(aten.checkLogin("127.0.0.1", "admin", "secret", unit));
        }

        [Fact]
        public void linkAndFirstPollReportTheUnitsLoginStop()
        {
            var errors = new ConcurrentQueue<string>();
            bool invalidLogin = false;
            var aten = driver(errors);
            aten.onInvalidLogin = () => invalidLogin = true;
            // With an empty user, Link returns false and fires onInvalidLogin. It queues no error,
            // because after the second Link the queue holds exactly one error, the one mentioning
            // "no response".
            Assert.False(aten.Link("127.0.0.1", "", "secret", Host.startUnit()));
            Assert.True(invalidLogin);
            Assert.False(aten.Link("127.0.0.1", "admin", "secret", Host.startUnit()));
            Assert.Contains("no response", Assert.Single(errors));
            // After a failed Link the driver holds no outlets and is not online.
            Assert.Empty(aten.Outlets);
            Assert.False(aten.isOnline);
            aten.Dispose();
        }

        [Fact]
        public void switchingAnOutletReportsTheFailedSession()
        {
            var errors = new ConcurrentQueue<string>();
            var aten = driver(errors);
            // Before any Link, setOutlet queues no error. Once the driver is linked to the unit,
            // the same call queues an error ending "outlet 1 -> on failed: no response".
            aten.setOutlet(1, true);
            Assert.Empty(errors);
            aten.Link("127.0.0.1", "admin", "secret", Host.startUnit());
            aten.setOutlet(1, true);
            Assert.Contains(errors, e => e.EndsWith("outlet 1 -> on failed: no response"));
            // A raw command on the failed session gives an empty string, not null.
            Assert.Equal(string.Empty, aten.Command("outlet.status #1"));
            aten.Dispose();
        }

        [Fact]
        public void pollingRepeatsPollsNowAndStopsOnDispose()
        {
            int polls = 0;
            // The poll callback runs on another thread, so the count is raised with Interlocked.
            // PollNow must give the first poll within a second, and two more polls within five
            // seconds show that polling repeats on its own.
            var polling = SOLNOTECPolling.forLink(true, 2, () => Interlocked.Increment(ref polls), 60, null, null);
            polling.PollNow();
            Assert.True(Host.waitFor(() => polls == 1, 1));
            Assert.True(Host.waitFor(() => polls >= 3, 5));
            polling.Dispose();
            // The 300 ms pause lets a poll already under way finish. After it the count must stay
            // the same for 1.5 seconds, which shows Dispose stopped the repeats.
            Thread.Sleep(300);
            int now = polls;
            Thread.Sleep(1500);
            Assert.Equal(now, polls);
        }
    }
}
