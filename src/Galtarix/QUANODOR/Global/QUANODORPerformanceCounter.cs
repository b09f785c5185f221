/*
 * Keeps sliding-window statistics in memory, and registers, opens and resets a fixed set of
 * Windows performance counters. FloatingAverageCounter stores timestamped integer items in arrival
 * order together with a running sum. Every read first drops items from the front whose age exceeds
 * the window. It then reports either the sum per hour over the span since the oldest kept item, or
 * the sum per item. QUANODORPerformanceCounter holds static state: InstallPerformanceCounter
 * rebuilds the category from a shared definition collection. InitPerformanceCounter installs the
 * category when it is absent, opens writable counters set to zero, and creates three floating
 * counters with a one-minute window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Galtarix.QUANODOR.Global
{
    /// <summary>
    /// Description:
    /// Object to calculate a dynamic average value.
    /// All items, whose timestamp is lesser than the actual timestamps minus lifetime
    /// are not taken into account while calculating the average.
    /// 
    /// Usage:
    /// FloatingAverageCounter vFlowCounter = new FloatingAverageCounter(new TimeSpan(0, 1, 0));
    /// vFlowCounter.Increment();
    /// double flowPerHour = vFlowCounter.GetFloatingAverageCounterPerHour();
    /// </summary>
    public class FloatingAverageCounter
    {
        /// <summary>
        /// Unnamed mutex, not initially owned, used as the lock around every read and write of the
        /// list, the sum and the first timestamp. WaitOne and ReleaseMutex must run on the same
        /// thread, which each method's try/finally keeps.
        /// </summary>
        Mutex m_PerfmonMutex;

        /// <summary>
        /// Liste of items
        /// </summary>
        private LinkedList<FloatingAverageCounterItem> m_vItems;

        /// <summary>
        /// Overall sum for all items
        /// </summary>
        int m_SumCount;

        /// <summary>
        /// DateTime of the fist item
        /// </summary>
        DateTime m_DateTimeFirstItem;

        /// <summary>
        /// Time Span wich the avdragecounter use to calculate the average
        /// </summary>
        TimeSpan m_Intervall;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="intervall">Time Span wich the avdragecounter use to calculate the average</param>
        public FloatingAverageCounter(TimeSpan intervall)
        {
            m_vItems = new LinkedList<FloatingAverageCounterItem>();
            m_SumCount = 0;
            // The interval is stored unchecked. With a zero span, any item that is older than zero
            // by the time of a read is dropped, so reads mostly see an empty list.
            m_Intervall = intervall;
            // Starting the span at construction keeps a per-hour read with no items at 0, because
            // the sum is 0.
            m_DateTimeFirstItem = DateTime.Now;
            m_PerfmonMutex = new Mutex(false);
        }

        /// <summary>
        /// Shortcut to increment the averagecounter by one.
        /// </summary>
        public void Increment()
        {
            InsertItem(1);
        }

        /// <summary>
        /// Shortcut to decrement the averagecounter by one.
        /// </summary>
        public void Decrement()
        {
            // A -1 item lowers the running sum but still counts as one item. For example, +1, +1,
            // -1 give sum 1 over 3 items: GetFloatingAverageCounter returns 0.333, and per-hour
            // rates can reach zero or go negative.
            InsertItem(-1);
        }

        /// <summary>
        /// Insert an item in the floating average list.
        /// </summary>
        /// <param name="value">new value</param>
        public void InsertItem(int value)
        {
            // Held for the whole insert so that the list and m_SumCount change together.
            m_PerfmonMutex.WaitOne();
            // Any exception in the body is swallowed by the empty catch. A failed insert is then
            // dropped without any error reaching the caller, and the finally still releases the
            // mutex.
            try
            {
                // RemoveOldItems only inspects the list head. It relies on items being appended
                // oldest first, as taking the timestamp here under the lock does.
                DateTime vTimeStamp = DateTime.Now;
                FloatingAverageCounterItem vItem = new FloatingAverageCounterItem(value, vTimeStamp);

                // When the list is empty, either never filled or emptied by RemoveOldItems, the
                // new item becomes the start of the per-hour span. Otherwise the start stays at
                // the current oldest item.
                if (m_vItems.Count == 0)
                {
                    m_DateTimeFirstItem = vTimeStamp;
                }
                m_vItems.AddLast(vItem);

                // The sum always equals the total of the values in the list, so removing every
                // item brings it back to 0.
                m_SumCount += value;
            }
            catch { }
            finally
            {
                m_PerfmonMutex.ReleaseMutex();
            }
        }

        /// <summary>
        ///  Retrieve the avarage for all entries per hour inside a given intervall.
        /// </summary>
        /// <returns>average per hour inside an intervall</returns>
        public double GetFloatingAverageCounterPerHour()
        {
            double dFloatingAveragePerHour = 0;
            m_PerfmonMutex.WaitOne();
            try
            {
                // After pruning, the oldest kept item is at most m_Intervall old, so the span
                // below is at most the window. If pruning emptied the list, the sum is 0 and so is
                // the result.
                RemoveOldItems();

                TimeSpan vTimeDiff = DateTime.Now - m_DateTimeFirstItem;
                // Guards the division when the read falls in the same clock tick as the oldest
                // item; the result then stays 0.
                if (vTimeDiff.TotalSeconds != 0)
                {
                    // Rate = sum / seconds since the oldest kept item × 3600. For example, sum 2
                    // over 45 s gives 2 / 45 × 3600 = 160 per hour. A single item 2 s old gives
                    // 1800, so short spans produce large rates. The int sum is divided by a
                    // double, so the division is not truncated.
                    dFloatingAveragePerHour = m_SumCount / vTimeDiff.TotalSeconds * 3600;
                }
            }
            catch { }
            finally
            {
                m_PerfmonMutex.ReleaseMutex();
            }

            return dFloatingAveragePerHour;
        }

        /// <summary>
        /// Retrieve the avarage of all entrie inside a given time range.
        /// </summary>
        /// <returns>average inside an intervall</returns>
        public double GetFloatingAverageCounter()
        {
            double dFloatingAverage = 0;
            m_PerfmonMutex.WaitOne();
            try
            {
                RemoveOldItems();
                int itemCount = m_vItems.Count;
                // An empty list returns 0 rather than dividing by zero.
                if (itemCount > 0)
                {
                    // This is the mean value per kept item, not a rate: items 120, 80 and 100 give
                    // 300 / 3 = 100. The double cast avoids integer division, which would turn 1 /
                    // 3 into 0.
                    dFloatingAverage = m_SumCount / (double)itemCount;
                }
            }
            catch { }
            finally
            {
                m_PerfmonMutex.ReleaseMutex();
            }

            return dFloatingAverage;
        }

        /// <summary>
        /// Delete all items inside the list, which are older than the specified intervall.
        /// </summary>
        private void RemoveOldItems()
        {
            bool bEndLoop = false;
            FloatingAverageCounterItem vItem = null;
            
            // Both callers hold the mutex. Each pass compares the age of the current oldest item,
            // tracked in m_DateTimeFirstItem, with the window. An item strictly older is removed,
            // and the next item's timestamp becomes the new start. Example with a 60 s window and
            // items at 0 s, 30 s and 70 s, read at 75 s: the 0 s item (age 75) goes, the 30 s item
            // (age 45) ends the loop, leaving sum 2 over 2 items.
            do
            {
                if ((m_vItems.Count > 0) 
                    && ((DateTime.Now - m_DateTimeFirstItem) > m_Intervall))
                {
                    vItem = m_vItems.First();
                    m_SumCount -= vItem.Value;
                    m_vItems.RemoveFirst();

                    // When the last item is removed, m_DateTimeFirstItem keeps that item's
                    // timestamp. The next InsertItem replaces it because the list is then empty.
                    if (m_vItems.Count > 0)
                    {
                        vItem = m_vItems.First();
                        m_DateTimeFirstItem = vItem.TimeStamp;
                    }
                }
                else
                {
                    bEndLoop = true;
                }
            }
            while (!bEndLoop);
        }
    }

    /// <summary>
    /// Description: 
    ///  Helperobject for adding items to the FloatingAverageCounter
    /// </summary>
    public class FloatingAverageCounterItem
    {
        /// <summary>
        /// Propertie with the value stored inside the item
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Propertie with the timestamp of the item. Normaly used ar a identifier of the item inside the list.
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">new value</param>
        /// <param name="timestamp">new timestamp</param>
        public FloatingAverageCounterItem(int value, DateTime timestamp)
        {
            Value = value;
            TimeStamp = timestamp;
        }
    }

    /// <summary>
    /// Description: 
    /// Object to Install, Init and increment performance counters for the KCMSServerComponent.
    /// </summary>
    public class QUANODORPerformanceCounter
    {
        /// <summary>
        /// One static collection that AddPerformanceCounter fills and
        /// PerformanceCounterCategory.Create reads. InstallPerformanceCounter clears it first.
        /// </summary>
        private static System.Diagnostics.CounterCreationDataCollection m_vCounterCreationDataCollection = new System.Diagnostics.CounterCreationDataCollection();
        /// <summary>
        /// Every counter in this class is registered and opened under this one category name.
        /// UninstallPerformanceCounter deletes only a category with exactly this name.
        /// </summary>
        private const string strCategory = "Galtarix Search and Matching Server";
        private const string strDescrCategory = "The Galtarix Search and Matching Server has counters that monitor the number and speed of various service operations.";

        /// <summary>
        /// Each counter pairs a public writable instance, assigned by InitPerformanceCounter, with
        /// a name constant and a help text. Install and Init must use the same name constant; the
        /// help text is used only at install.
        /// </summary>
        public static PerformanceCounter NumberOfSearchRequests { get; private set; }
        private const string strNumberOfSearchRequests = "Search Request Count";
        private const string strDescrNumberOfSearchRequests =
                                            "This is the total number of searches performed since the Galtarix Search and Matching Server was started.";

        public static PerformanceCounter AvgNumberOfSearchRequests { get; private set; }
        private const string strAvgNumberOfSearchRequests = "Search Requests per hour";
        private const string strDescrAvgNumberOfSearchRequests =
                                            "This is average number of search requests performed per hour. The average is calculated based on a floating window over the last minute.";

        public static PerformanceCounter ServerRuntime { get; private set; }
        private const string strServerRuntime = "Server Runtime (hours)";
        private const string strDescrServerRuntime =
                                            "This is the total amount of time the Galtarix Search and Matching Server has been running.";

        public static PerformanceCounter AvgSearchDuration { get; private set; }
        private const string strAvgSearchDuration = "Average Search Duration (ms)";
        private const string strDescrAvgSearchDuration =
                                            "This is the average search request time in milliseconds for all search requests performed per hour. The average is calculated based on a floating window over the last minute.";

        public static PerformanceCounter NumberOfSearchHits { get; private set; }
        private const string strNumberOfSearchHits = "Search Hit Count";
        private const string strDescrNumberOfSearchHits =
                                            "This is the total number of search results for all search requests since the Galtarix Search and Matching Server was started.";

        public static PerformanceCounter NumberOfRetrievedRecords { get; private set; }
        private const string strNumberOfRetrievedRecords = "Records Retrieved Count";
        private const string strDescrNumberOfRetrievedRecords =
                                            "This is the total number of database records from the available search results that are retrieved since the Galtarix Search and Matching Server was started.";

        public static PerformanceCounter AvgRecordRetrievalTime { get; private set; }
        private const string strAvgRecordRetrievalTime = "Average Record Retrieval Time";
        private const string strDescrAvgRecordRetrievalTime =
                                            "This is the average database record retrieval time in milliseconds for all search requests performed. The average is calculated based on a floating window over the last minute.";

        public static PerformanceCounter NumberOfActiveDatabases { get; private set; }
        private const string strNumberOfActiveDatabases = "Active Database Count";
        private const string strDescrNumberOfActiveDatabases =
                                            "This is the number of currently activated databases in the Galtarix Search and Matching Server.";

        public static PerformanceCounter NumberOfManualImports { get; private set; }
        private const string strNumberOfManualImports = "Manual Import Count";
        private const string strDescrNumberOfManualImports =
                                            "This is the number of manual imports for all databases since the Galtarix Search and Matching Server was started.";

        public static PerformanceCounter NumberOfAutomaticImports { get; private set; }
        private const string strNumberOfAutomaticImports = "Automatic Update Count";
        private const string strDescrNumberOfAutomaticImports =
                                            "This is the number of automatic updates for all databases since the Galtarix Search and Matching Server was started.";

        public static PerformanceCounter NumberOfSkippedAutomaticImports { get; private set; }
        private const string strNumberOfSkippedAutomaticImports = "Skipped Automatic Update Count";
        private const string strDescrNumberOfSkippedAutomaticImports =
                                            "This is the number of skipped automatic updates that were not performed since the Galtarix Search and Matching Server was started. The update is typically skipped because the database has not been modified.";

        public static PerformanceCounter NumberOfFailedImports { get; private set; }
        private const string strNumberOfFailedImports = "Failed Import Count";
        private const string strDescrNumberOfFailedImports =
                                            "This is the number of failed manual imports and automatic updates since the Galtarix and Matching Server was started.";

        public static PerformanceCounter NumberOfDBLoadsOnDemand { get; private set; }
        private const string strNumberOfDBLoadsOnDemand = "Number of Database Loads on Demand";
        private const string strDescrNumberOfDBLoadsOnDemand =
                                            "This is the number of times database are loaded on demand since the Galtarix and Matching Server was started. Such a database is loaded only when it is configured to be loaded on demand and accessed for the first time.";

        public static PerformanceCounter NumberOfDBUnloadsByTimeout { get; private set; }
        private const string strNumberOfDBUnloadsByTimeout = "Number of Database Unloads by Timeout";
        private const string strDescrNumberOfDBUnloadsByTimeout =
                                            "This is the number of times databases are unloaded since the Galtarix and Matching Server was started. A database is unloaded when it is configured to be loaded on demand and idle for a specified time.";

        /// <summary>
        /// In-memory sliding windows created by InitPerformanceCounter with LifeTime. This class
        /// does not write their results to any counter.
        /// </summary>
        public static FloatingAverageCounter FloatAvgNumberOfSearchRequests { get; private set; }
        public static FloatingAverageCounter FloatAvgSearchDuration { get; private set; }
        public static FloatingAverageCounter FloatAvgRecordRetrievalTime { get; private set; }
        /// <summary>
        /// Window length for the three floating counters, set to one minute in
        /// InitPerformanceCounter. On a first call it is still the default zero if that setup
        /// throws before the assignment.
        /// </summary>
        private static TimeSpan LifeTime;

        /// <summary>
        /// Method to Install the Performance Counters for the KMSServerComponent.
        /// The Performance Counters can only be installed, if the application is started as Administrator.
        /// If the Performance Counters are already installed, the old ones get uninstalled.
        /// </summary>
        public static void InstallPerformanceCounter()
        {
            // An existing category is deleted first, since PerformanceCounterCategory.Create fails
            // for a category name that already exists.
            if (System.Diagnostics.PerformanceCounterCategory.Exists(strCategory))
            {
                // category already exist, so we have to uninstall the category
                UninstallPerformanceCounter();
            }

            //
            // create performance counter for KMSServerComponent Information
            //
            m_vCounterCreationDataCollection.Clear();
            // All fourteen definitions are NumberOfItems64, a plain 64-bit value, including the
            // average and per-hour ones. Those therefore show whatever a writer sets rather than a
            // value the system computes. Later lookup is by name, so the order of these adds does
            // not matter.
            AddPerformanceCounter(strNumberOfSearchRequests, strDescrNumberOfSearchRequests,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strAvgNumberOfSearchRequests, strDescrAvgNumberOfSearchRequests,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strServerRuntime, strDescrServerRuntime,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strAvgSearchDuration, strDescrAvgSearchDuration,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfSearchHits, strDescrNumberOfSearchHits,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfRetrievedRecords, strDescrNumberOfRetrievedRecords,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strAvgRecordRetrievalTime, strDescrAvgRecordRetrievalTime,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfActiveDatabases, strDescrNumberOfActiveDatabases,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfManualImports, strDescrNumberOfManualImports,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfAutomaticImports, strDescrNumberOfAutomaticImports,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfSkippedAutomaticImports, strDescrNumberOfSkippedAutomaticImports,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfFailedImports, strDescrNumberOfFailedImports,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfDBLoadsOnDemand, strDescrNumberOfDBLoadsOnDemand,
                                      PerformanceCounterType.NumberOfItems64);
            AddPerformanceCounter(strNumberOfDBUnloadsByTimeout, strDescrNumberOfDBUnloadsByTimeout,
                                      PerformanceCounterType.NumberOfItems64);

            // create it
            PerformanceCounterCategory.Create(strCategory, strDescrCategory,
                                              PerformanceCounterCategoryType.SingleInstance, m_vCounterCreationDataCollection);
        }

        /// <summary>
        /// Method to Uninstall the Performance Counters for the KMSServerComponent.
        /// </summary>
        public static void UninstallPerformanceCounter()
        {
            // Checked first because Delete throws for a missing category, so a second uninstall
            // does nothing.
            if (System.Diagnostics.PerformanceCounterCategory.Exists(strCategory))
            {
                System.Diagnostics.PerformanceCounterCategory.Delete(strCategory);
            }
        }

        /// <summary>
        /// Method to Init the exsting Performance Counters for the KMSServerComponent.
        /// </summary>
        public static void InitPerformanceCounter()
        {
            // create KMSServerComponent performance counters
            try
            {
                // A missing category is installed on demand, which needs the rights described for
                // InstallPerformanceCounter. If that throws, the empty catch skips every
                // assignment below, leaving the counters as they were (null on a first call).
                if (!System.Diagnostics.PerformanceCounterCategory.Exists(strCategory))
                {
                    InstallPerformanceCounter();
                }
                //
                // create KMSServerComponent performance counters
                //
                NumberOfSearchRequests = CreatePerformanceCounter(strNumberOfSearchRequests, PerformanceCounterType.NumberOfItems64, strCategory);
                AvgNumberOfSearchRequests = CreatePerformanceCounter(strAvgNumberOfSearchRequests, PerformanceCounterType.NumberOfItems64, strCategory);
                ServerRuntime = CreatePerformanceCounter(strServerRuntime, PerformanceCounterType.NumberOfItems64, strCategory);
                AvgSearchDuration = CreatePerformanceCounter(strAvgSearchDuration, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfSearchHits = CreatePerformanceCounter(strNumberOfSearchHits, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfRetrievedRecords = CreatePerformanceCounter(strNumberOfRetrievedRecords, PerformanceCounterType.NumberOfItems64, strCategory);
                AvgRecordRetrievalTime = CreatePerformanceCounter(strAvgRecordRetrievalTime, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfActiveDatabases = CreatePerformanceCounter(strNumberOfActiveDatabases, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfManualImports = CreatePerformanceCounter(strNumberOfManualImports, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfAutomaticImports = CreatePerformanceCounter(strNumberOfAutomaticImports, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfSkippedAutomaticImports = CreatePerformanceCounter(strNumberOfSkippedAutomaticImports, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfFailedImports = CreatePerformanceCounter(strNumberOfFailedImports, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfDBLoadsOnDemand = CreatePerformanceCounter(strNumberOfDBLoadsOnDemand, PerformanceCounterType.NumberOfItems64, strCategory);
                NumberOfDBUnloadsByTimeout = CreatePerformanceCounter(strNumberOfDBUnloadsByTimeout, PerformanceCounterType.NumberOfItems64, strCategory);
                
                // Window length in minutes; 1 gives TimeSpan(0, 1, 0), the one-minute floating
                // window that the counter descriptions mention.
                int performanceWindow = 1; // perceformance window of one minute
                if (performanceWindow > 0)
                {
                    LifeTime = new TimeSpan(0, performanceWindow, 0);
                }
                else
                {
                    LifeTime = new TimeSpan(0, 1, 0); //  set default performance window to one minute
                }
            }
            catch (Exception)
            {
            }

            // A separate try, so the floating counters are still created when the counter setup
            // above failed.
            try
            {
                FloatAvgNumberOfSearchRequests = new FloatingAverageCounter(LifeTime);
                FloatAvgSearchDuration = new FloatingAverageCounter(LifeTime);
                FloatAvgRecordRetrievalTime = new FloatingAverageCounter(LifeTime);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Method to add a PerformanceCounter for the KSM.
        /// </summary>
        /// <param name="counterName">Name for new PerformanceCounter</param>
        /// <param name="counterDiscription">Discription for new PerformanceCounter</param>
        /// <param name="counterType">Type for new PerformanceCounter</param>
        private static void AddPerformanceCounter(String counterName, String counterDiscription,
           PerformanceCounterType counterType)
        {
            // create the needed performance counters
            CounterCreationData counterCreationData = new System.Diagnostics.CounterCreationData(
                counterName, counterDiscription, counterType);

            // Only collects the definition. Nothing is registered until InstallPerformanceCounter
            // passes the collection to PerformanceCounterCategory.Create.
            m_vCounterCreationDataCollection.Add(counterCreationData);
        }

        /// <summary>
        /// Method to create a PerformanceCounter for the KSM.
        /// </summary>
        /// <param name="counterName">Name for new PerformanceCounter</param>
        /// <param name="counterType">Type for new PerformanceCounter</param>
        /// <param name="CategoryName">Category for new PerformanceCounter</param>
        private static System.Diagnostics.PerformanceCounter CreatePerformanceCounter(String counterName, PerformanceCounterType counterType,
                                                                                        String CategoryName)
        {
            // create the performance counter
            PerformanceCounter counter = new PerformanceCounter(
                 CategoryName, counterName, false);

            // readOnly false opens the counter for writing. Setting RawValue to 0 resets the
            // stored value each time InitPerformanceCounter runs, so totals start from zero at
            // start-up.
            counter.RawValue = 0;

            return counter;
        }
    }
}
