/*
 * Tests FloatingAverageCounter, which averages the items inserted within its time window, and the
 * installation and removal of the server's performance counter category. The window test waits on
 * real time, and the category test changes machine-wide counter state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Galtarix.QUANODOR.Global;
using Xunit;

namespace Tests
{
    public class GlobalTests
    {
        [Fact]
        public void FloatingAverageIsTakenOverTheKeptItems()
        {
            FloatingAverageCounter counter = new FloatingAverageCounter(new TimeSpan(0, 1, 0));
            counter.InsertItem(10);
            counter.InsertItem(20);
            counter.InsertItem(30);
            // All three items are within the one-minute window: (10 + 20 + 30) / 3 = 20.
            Assert.Equal(20, counter.GetFloatingAverageCounter());
        }

        [Fact]
        public void FloatingAverageDropsItemsOlderThanTheInterval()
        {
            FloatingAverageCounter counter = new FloatingAverageCounter(TimeSpan.FromMilliseconds(200));
            counter.InsertItem(5);
            // 400 ms is twice the 200 ms window, so 5 has expired and the average is over 7 alone.
            Thread.Sleep(400);
            counter.InsertItem(7);
            Assert.Equal(7, counter.GetFloatingAverageCounter());
        }

        [Fact]
        public void InstallCreatesAndUninstallRemovesTheCategory()
        {
            const string category = "Galtarix Search and Matching Server";
            QUANODORPerformanceCounter.InstallPerformanceCounter();
            Assert.True(PerformanceCounterCategory.Exists(category));
            Assert.True(PerformanceCounterCategory.CounterExists("Search Request Count", category));
            QUANODORPerformanceCounter.UninstallPerformanceCounter();
            Assert.False(PerformanceCounterCategory.Exists(category));
        }
    }
}
