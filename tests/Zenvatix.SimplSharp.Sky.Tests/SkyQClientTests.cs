/*
 * Tests SkyQClient against a StandInBox in the same process on 127.0.0.1. Each test records every
 * delegate call as a line of text, optionally starts a box, and starts a client with a wrong
 * licence key. Tests that send keys wait until IsCommunicationOk gives 1, then check the box's
 * KeyEvents and ActiveStandby or the recorded lines. Stopping the box in a finally frees its fixed
 * ports for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SkyQBox;
using Xunit;
using Zenvatix.SimplSharp.Sky;

// The tests bind the box's ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvatix.SimplSharp.Sky.Tests
{
    public class SkyQClientTests
    {
        /// <summary>
        /// The client's delegates write this list and the test thread reads it, so Record and
        /// Events both lock it. Events returns a copy, so a later Record cannot change what an
        /// assertion is looking at.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        private string[] Events
        {
            get
            {
                lock (_events)
                {
                    return _events.ToArray();
                }
            }
        }

        private void Record(string text)
        {
            lock (_events)
            {
                _events.Add(text);
            }
        }

        /// <summary>Does the SIMPL+ module's part, with a wrong key: the client runs inside its trial.</summary>
        private SkyQClient StartClient(ushort holdTime, ushort repeatPeriod)
        {
            var client = new SkyQClient
            {
                HandleSkyStateInformation = (found, model, serial) => Record(string.Format("found {0} {1} {2}", found, model, serial)),
                PowerStateChanged = power => Record("power " + power),
                LicenceStateChanged = licence => Record("licence " + licence),
                TrialStateChanged = trial => Record("trial " + trial)
            };
            client.Initialise("127.0.0.1", "WRONG-KEY", holdTime, repeatPeriod);
            return client;
        }

        /// <summary>
        /// Checks the condition before the deadline, then every 50 ms. Once the deadline has passed
        /// and the condition is still false, Assert.True fails the test with "timed out" instead of
        /// letting it hang.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The serial is fixed, and the "found 1 ... 0123456789" assertion relies on it.
        /// </summary>
        private static StandInBox StartBox(string modelNumber)
        {
            var box = new StandInBox(modelNumber, "0123456789");
            box.Start();
            return box;
        }

        /// <summary>
        /// Stop runs even when the test's assertions throw. It closes the HTTP listener, both
        /// remote listeners and their clients, so the next test can bind 9006, 49160 and 5900
        /// again.
        /// </summary>
        private static void WithBox(string modelNumber, Action<StandInBox> test)
        {
            var box = StartBox(modelNumber);
            try
            {
                test(box);
            }
            finally
            {
                box.Stop();
            }
        }

        private SkyQClient StartConnectedClient(ushort holdTime, ushort repeatPeriod)
        {
            var client = StartClient(holdTime, repeatPeriod);
            // Key-sending tests start here, so they send only after the client reports
            // communication as 1.
            WaitFor(() => client.IsCommunicationOk() == 1);
            return client;
        }

        [Fact]
        public void WrongKeyStartsTrialAndTriggersRaiseCurrentStates()
        {
            var client = StartClient(0, 0);
            // Checked straight after StartClient with no wait, and nothing else is expected. With
            // no box running, only the licence and trial states have been reported at this point.
            Assert.Equal(new[] { "licence 0", "trial 1" }, Events);

            // Cleared so that the lines the three Trigger calls produce are checked on their own
            // and in call order.
            lock (_events)
            {
                _events.Clear();
            }
            client.TriggerLicenceStateChangedEvent();
            client.TriggerTrialStateChangedEvent();
            client.TriggerPowerStateChangedEvent();
            Assert.Equal(new[] { "licence 0", "trial 1", "power 0" }, Events);

            // No box: the key fails inside the client and is logged, not thrown.
            client.SendCmd(1);
            Assert.Equal(0, client.IsCommunicationOk());
        }

        [Fact]
        public void BoxIsFoundAndItsLossIsReportedByTheNextPoll()
        {
            // Started outside WithBox because the test goes on after Stop to watch the client
            // notice that the box is gone.
            var box = StartBox("Q112.000.21.00L");
            SkyQClient client;
            try
            {
                client = StartConnectedClient(0, 0);
                Assert.Contains("found 1 Q112.000.21.00L 0123456789", Events);
                // The box starts with ActiveStandby false, and the test expects this to show as
                // power 1.
                Assert.Equal("power 1", Events.Last(e => e.StartsWith("power")));
            }
            finally
            {
                box.Stop();
            }

            // A lost box is expected to be reported with "_" for model and serial. The 12 s
            // deadline leaves room for the next poll.
            WaitFor(() => Events.Contains("found 0 _ _"), 12);
            Assert.Equal("power 0", Events.Last(e => e.StartsWith("power")));
            Assert.Equal(0, client.IsCommunicationOk());
        }

        [Fact]
        public void LossOfABoxInStandbyIsReported()
        {
            WithBox("Q112.000.21.00L", box =>
            {
                // The release of Power toggles the box into standby, so the box is in standby when
                // it is stopped.
                StartConnectedClient(0, 0).SendCmd(0);
                WaitFor(() => box.ActiveStandby);
            });
            WaitFor(() => Events.Contains("found 0 _ _"), 12);
        }

        [Fact]
        public void PowerKeyReachesTheBoxAndPutsItInStandby()
        {
            WithBox("Q112.000.21.00L", box =>
            {
                var client = StartConnectedClient(0, 0);
                client.SendCmd(0);
                // Two events are expected: with repeat period 0, KeyRepeater skips its repeat loop
                // and sleeps 0 ms before the release, giving one down and one up.
                WaitFor(() => box.KeyEvents.Length == 2);

                // Model "Q112..." gives 112, which is not below 60, so the keys are expected on
                // 49160. ModelBelow60GetsItsKeysOn5900 checks the other side.
                Assert.Equal(new[] { new KeyEvent(49160, 0, true), new KeyEvent(49160, 0, false) }, box.KeyEvents);
                Assert.True(box.ActiveStandby);
                Assert.Equal(0, client.PowerIsOn);
                Assert.Equal(1, client.IsCommunicationOk());
            });
        }

        [Fact]
        public void HeldKeyRepeatsBeforeOneRelease()
        {
            WithBox("Q112.000.21.00L", box =>
            {
                // KeyRepeater repeats while held + 100 < 500. The first down and four repeats (at
                // held 0, 100, 200 and 300) give five downs. It then sleeps the last 100 ms and
                // sends one up.
                var client = StartConnectedClient(500, 100);
                client.SendCmd(20);
                // Downs come before the single release, so seeing any up means the whole press has
                // arrived.
                WaitFor(() => box.KeyEvents.Any(e => !e.Down));

                var events = box.KeyEvents;
                Assert.All(events, e => Assert.Equal(20, e.Code));
                Assert.True(events.Length >= 4, "several key-downs");
                Assert.All(events.Take(events.Length - 1), e => Assert.True(e.Down));
                Assert.False(events.Last().Down);
            });
        }

        [Fact]
        public void ModelBelow60GetsItsKeysOn5900()
        {
            WithBox("Q50.000.21.00L", box =>
            {
                // "Q50..." gives 50, which is below 60, so both events are expected on 5900.
                StartConnectedClient(0, 0).SendCmd(0);
                WaitFor(() => box.KeyEvents.Length == 2);
                Assert.All(box.KeyEvents, e => Assert.Equal(5900, e.Port));
            });
        }

        [Fact]
        public void KeysAreRefusedOnceTheTrialExpires()
        {
            WithBox("Q112.000.21.00L", box =>
            {
                var client = StartConnectedClient(0, 0);
                // The trial timer's own callback, an hour early.
                typeof(SkyQClient).GetMethod("PopTrialTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { null });
                Assert.Equal("trial 0", Events.Last(e => e.StartsWith("trial")));

                client.SendCmd(0);
                // A refused key gives the test no signal, so it waits 500 ms and then checks that
                // nothing reached the box and that standby did not toggle.
                Thread.Sleep(500);
                Assert.Empty(box.KeyEvents);
                Assert.False(box.ActiveStandby);
            });
        }
    }
}
