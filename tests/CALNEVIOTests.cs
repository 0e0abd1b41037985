/*
 * Tests for CALNEVIO that drive it two ways: real sleeps at a huge time compression for countdown
 * items, and direct moves of the game clock for alarm items. Each test builds timers over the
 * shared menu and game wrappers and passes Record as the callback, so fired holds every callback
 * in call order. Pass supplies real elapsed time and then calls Update, and FiredIDs reduces fired
 * to IDs so that assertions check both which items fired and their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObleZa.SilentHunter5;
using ScriptManagerWrappers;
using Xunit;

namespace ObleZa.SilentHunter5.Tests
{
    // At time compression 1000000 one real millisecond is 1000 game seconds: a countdown of 1000 has
    // passed after any sleep of 20 ms, and one of 1e12 cannot pass while a test runs.
    public class CALNEVIOTests
    {
        /// <summary>
        /// The timers read this level, and a test may change it; the last test lowers it to 1
        /// before building its timer.
        /// </summary>
        private readonly MenuRootWrapper menu = new MenuRootWrapper { TimeCompression = 1000000 };
        private readonly GameWrapper game =
            new GameWrapper { CurrentGameDateTime = new DateTime(1939, 9, 1, 6, 0, 0) };
        /// <summary>
        /// Each entry holds the callback's three arguments in call order; elapsedtime is later
        /// checked in game seconds.
        /// </summary>
        private readonly List<(double ID, double SubID, float elapsedtime)> fired =
            new List<(double ID, double SubID, float elapsedtime)>();

        private void Record(double ID, double SubID, float elapsedtime)
        {
            fired.Add((ID, SubID, elapsedtime));
        }

        private CALNEVIO NewTimer()
        {
            return new CALNEVIO(menu, game, Record);
        }

        private static void Pass(CALNEVIO timer)
        {
            // The sleep gives the timer real time to reckon; at this compression 20 ms is about
            // 20000 game seconds.
            Thread.Sleep(20);
            timer.Update();
        }

        private double[] FiredIDs()
        {
            return fired.Select(f => f.ID).ToArray();
        }

        [Fact]
        public void CallbackIsGivenByConstructorOrInitialize()
        {
            var first = NewTimer();
            var second = new CALNEVIO(menu, game);
            second.Initialize(Record);
            first.AddItem(1, 0, 1000f, false, true);
            second.AddItem(2, 0, 1000f, false, true);
            first.Start();
            second.Start();
            Pass(first);
            Pass(second);
            // The order 1 then 2 follows from Pass(first) running before Pass(second), so each
            // callback route fires its own item.
            Assert.Equal(new double[] { 1, 2 }, FiredIDs());
        }

        [Fact]
        public void StopCreditsPendingTimeThenItemsGainNone()
        {
            var timer = NewTimer();
            timer.AddItem(1, 0, 1000f, false, true);
            timer.Start();
            Thread.Sleep(20);
            // No Update runs, so item 1 can fire only if Stop itself credits the time since Start.
            timer.Stop();
            Assert.Equal(new double[] { 1 }, FiredIDs());
            timer.AddItem(2, 0, 1000f, false, true);
            // Item 2 is added after Stop, and this Update gives it no time, so it stays unfired.
            Pass(timer);
            Assert.Equal(new double[] { 1 }, FiredIDs());
        }

        [Fact]
        public void DurationItemsFireOnceOrLoopAndDuplicatesAreIgnored()
        {
            var timer = NewTimer();
            timer.AddItem(1, 0, 1000f, false, true);
            timer.AddItem(2, 0, 1000f, true, true);
            timer.AddItem(3, 0, 1e12f, false, true);
            // This second add uses the same key as the line above and is ignored, so item 3 keeps
            // its 1e12 duration and never fires.
            timer.AddItem(3, 0, 1000f, false, true);
            timer.Start();
            Pass(timer);
            Assert.Equal(new double[] { 1, 2 }, FiredIDs());
            // The reported elapsed time is at least the 1000 game seconds asked for, because the
            // 20 ms sleep covered far more.
            Assert.True(fired[0].elapsedtime >= 1000f);
            Assert.False(timer.IsTimerAdded(1, 0));
            Pass(timer);
            // Only the looping item 2 fires again; item 1 was removed after its single firing.
            Assert.Equal(new double[] { 1, 2, 2 }, FiredIDs());
        }

        [Fact]
        public void CallbackMayChangeItems()
        {
            // The variable is declared first so that the lambda can capture it and call AddItem on
            // the same timer.
            CALNEVIO timer = null;
            timer = new CALNEVIO(menu, game, (ID, SubID, elapsedtime) =>
            {
                Record(ID, SubID, elapsedtime);
                // The callback re-adds the key that just fired with a 1e12 duration; the
                // assertions expect it to stay added and not fire again in the same Update.
                timer.AddItem(ID, SubID, 1e12f, false, true);
            });
            timer.AddItem(1, 0, 1000f, false, true);
            timer.Start();
            Pass(timer);
            Assert.Single(fired);
            Assert.True(timer.IsTimerAdded(1, 0));
        }

        [Fact]
        public void AlarmFiresOnGameClockAndLoopsDaily()
        {
            var timer = NewTimer();
            var t0 = game.CurrentGameDateTime;
            timer.AddItem(1, 0, t0.AddHours(1), false, true);
            timer.AddItem(2, 0, t0.AddHours(1), true, true);
            timer.Start();
            // The clock still reads t0, an hour before the alarm, so nothing fires.
            timer.Update();
            Assert.Empty(fired);
            game.CurrentGameDateTime = t0.AddHours(1);
            timer.Update();
            Assert.Equal(new double[] { 1, 2 }, FiredIDs());
            Assert.False(timer.IsTimerAdded(1, 0));
            // 23 hours after the first firing the looping alarm stays quiet; it fires again at
            // t0+25h, 24 hours later.
            game.CurrentGameDateTime = t0.AddHours(24);
            timer.Update();
            Assert.Equal(2, fired.Count);
            game.CurrentGameDateTime = t0.AddHours(25);
            timer.Update();
            Assert.Equal(new double[] { 1, 2, 2 }, FiredIDs());
        }

        [Fact]
        public void PeriodicAlarmMovesOnByPeriodTime()
        {
            var timer = NewTimer();
            var t0 = game.CurrentGameDateTime;
            // Only the time of day of the period is used here: 2:30:15, which is 9015 s after each
            // firing.
            timer.AddItem(1, 0, t0.AddHours(1), new DateTime(1, 1, 1, 2, 30, 15), true, true);
            timer.Start();
            game.CurrentGameDateTime = t0.AddHours(1);
            timer.Update();
            Assert.Single(fired);
            // At 9014 s after the first firing the period has not run out; one more second, at
            // 9015 s, brings the second firing.
            game.CurrentGameDateTime = t0.AddHours(1).AddSeconds(2 * 3600 + 30 * 60 + 14);
            timer.Update();
            Assert.Single(fired);
            game.CurrentGameDateTime = t0.AddHours(1).AddSeconds(2 * 3600 + 30 * 60 + 15);
            timer.Update();
            Assert.Equal(2, fired.Count);
        }

        [Fact]
        public void RemoveThenAddItemReplacesEachKind()
        {
            var timer = NewTimer();
            var t0 = game.CurrentGameDateTime;
            var period = new DateTime(1, 1, 1, 1, 0, 0);
            timer.AddItem(1, 0, 1e12f, false, true);
            timer.AddItem(2, 0, t0.AddYears(100), false, true);
            timer.AddItem(3, 0, t0.AddYears(100), period, false, true);
            timer.RemoveThenAddItem(1, 0, 1000f, false, true);
            // Both alarms are replaced with t0, the current clock, so they are due at the first
            // Update.
            timer.RemoveThenAddItem(2, 0, t0, false, true);
            timer.RemoveThenAddItem(3, 0, t0, period, false, true);
            timer.Start();
            Pass(timer);
            Assert.Equal(new double[] { 1, 2, 3 }, FiredIDs());
        }

        [Fact]
        public void RemoveOneListOrAll()
        {
            var timer = NewTimer();
            for (int i = 1; i <= 4; i++)
            {
                timer.AddItem(i, 0, 1000f, false, true);
            }
            timer.RemoveItem(1, 0);
            // Removing a key that was never added is expected not to throw.
            timer.RemoveItem(9, 9);
            // Each inner list is an [ID, SubID] pair.
            timer.RemoveItems(new List<List<int>> { new List<int> { 2, 0 }, new List<int> { 3, 0 } });
            Assert.False(timer.IsTimerAdded(3, 0));
            Assert.True(timer.IsTimerAdded(4, 0));
            timer.RemoveAllItems();
            timer.Start();
            Pass(timer);
            Assert.Empty(fired);
        }

        [Fact]
        public void PausedItemsGainNoTimeAndPausingCreditsPendingTime()
        {
            var timer = NewTimer();
            // A last argument of false adds the item paused.
            timer.AddItem(1, 0, 1000f, false, false);
            timer.AddItem(2, 0, 1000f, false, true);
            timer.AddItem(3, 0, 1000f, false, true);
            timer.StopItem(2, 0);
            timer.StopAllItems();
            timer.Start();
            Pass(timer);
            Assert.Empty(fired);
            // Only item 1 resumes; items 2 and 3 stay paused.
            timer.StartItem(1, 0);
            Pass(timer);
            Assert.Equal(new double[] { 1 }, FiredIDs());
            timer.StartAllItems();
            Thread.Sleep(20);
            // No Update follows, yet items 2 and 3 both fire, so pausing one item credits the
            // pending time to the other running item as well.
            timer.StopItem(2, 0);
            Assert.Equal(new double[] { 1, 2, 3 }, FiredIDs());
        }

        [Fact]
        public void QueriesTellAddedAndActive()
        {
            var timer = NewTimer();
            timer.AddItem(1, 0, 1e12f, false, true);
            timer.AddItem(2, 0, 1e12f, false, false);
            Assert.True(timer.IsTimerAdded(2, 0));
            Assert.False(timer.IsTimerAdded(1, 1));
            Assert.True(timer.IsTimerActive(1, 0));
            // An item added paused counts as added but not active.
            Assert.False(timer.IsTimerActive(2, 0));
            Assert.False(timer.IsTimerActive(1, 1));
        }

        [Fact]
        public void ResetFiresFinishedItemsThenClearsAndDestroyClears()
        {
            var timer = NewTimer();
            timer.AddItem(1, 0, 1000f, false, true);
            timer.AddItem(2, 0, 1e12f, false, true);
            timer.Start();
            Thread.Sleep(20);
            // Reset fires item 1, whose time has passed, and then clears the list, so item 2 is
            // gone without firing.
            timer.Reset();
            Assert.Equal(new double[] { 1 }, FiredIDs());
            Assert.False(timer.IsTimerAdded(2, 0));
            var other = NewTimer();
            other.AddItem(3, 0, 1e12f, false, true);
            other.Destroy();
            Assert.False(other.IsTimerAdded(3, 0));
        }

        [Fact]
        public void TimeCompressionChangeCreditsEarlierTimeAtOldLevel()
        {
            menu.TimeCompression = 1;
            var timer = NewTimer();
            timer.AddItem(1, 0, 400f, false, true);
            timer.Start();
            // 500 ms at level 1 is only 0.5 game seconds, far short of 400.
            Thread.Sleep(500);
            // The change raises TimeCompressionChanged; the 0.5 s is credited at level 1, so
            // nothing fires yet.
            menu.TimeCompression = 1000;
            Assert.Empty(fired);
            Assert.Equal(1000, timer.GetTCLevel());
            // 500 ms at level 1000 is 500 game seconds, so about 500.5 in all passes 400.
            Thread.Sleep(500);
            timer.Update();
            Assert.Equal(new double[] { 1 }, FiredIDs());
            timer.Stop();
            // After Stop the timer no longer follows the menu's level, so GetTCLevel still returns
            // 1000.
            menu.TimeCompression = 5;
            Assert.Equal(1000, timer.GetTCLevel());
        }
    }
}
