/*
 * Keeps named process-wide performance counters in a static table that is filled once from the
 * const strings of CounterNames. Increment and Add keep running totals in sum. Accumulate also
 * bumps count so that average gives a mean of the samples. Reading average resets that counter to
 * zero, so MakeReport gives per-interval means while plain totals keep growing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

namespace ELDERO.Network.Server
{
    class Counter
    {
        public long sum;
        public long count;
        /// <summary>
        /// Swaps sum and count to zero and returns their ratio, so each sample is averaged only
        /// once; it returns 0 when there were no samples.
        /// </summary>
        public double average { get {
            {
                long localSum = Interlocked.Exchange(ref sum, 0);
                long localCount = Interlocked.Exchange(ref count, 0);
                if (localCount > 0)     
                    return (double)localSum / localCount;
                else    
                    return 0;
            }
        }}
    }
    public class CounterNames
    {
        public const string Connection = "Connection";
        public const string Kick = "Kick";
        public const string Receive = "Receive";
        public const string Header = "Header";
        public const string Response = "Response";
        public const string Timeout = "Timeout";
        public const string ReadByte = "ReadByte";
        public const string WriteByte = "WriteByte";
        public const string HelperLoop = "HelperLoop";

        public const string ClientPool = "ClientPool";
        public const string ConnectedClient = "ConnectedClient";
        public const string TimeoutedClient = "TimeoutedClient";

        public const string ReceiveTime = "ReceiveTime";
        public const string ResponseTime = "ResponseTime";
        public const string RecycleTime = "RecycleTime";

        public const string Exception = "Exception";
    }

    public class Counter102
    {
        private static Dictionary<string, Counter> counterTable;
        static DateTime lastReportingTime;
        static List<Dictionary<string, long>> recentReportList;

        /// <summary>
        /// Registers one counter for each CounterNames constant; a key not registered here or
        /// through AddCounter throws KeyNotFoundException in every accessor.
        /// </summary>
        static Counter102()
        {
            counterTable = new Dictionary<string,Counter>();

            lastReportingTime = DateTime.MinValue;
            recentReportList = new List<Dictionary<string, long>>();

            foreach (FieldInfo f in typeof(CounterNames).GetFields())
            {
                string countername = (string)f.GetValue(null);
                AddCounter(countername);
            }
        }

        /// <summary>
        /// Averaged counters show their mean to two decimals and are reset. For example,
        /// Accumulate(ResponseTime,10) and then 20 give "15.00" and leave sum and count at 0.
        /// Counters with no samples show their raw sum. NowTick stamps the report with the current
        /// tick count.
        /// </summary>
        public static Dictionary<string, string> MakeReport()       
        {
            Dictionary<string,string> localReport = new Dictionary<string, string>();

            foreach (string key in counterTable.Keys)                   
            {
                Counter counter = counterTable[key];
                if (counter.count > 0)
                {
                    localReport[key] = counter.average.ToString("0.00");
                }
                else
                {
                    localReport[key] = counter.sum.ToString();
                }
            }
            localReport["NowTick"] = DateTime.Now.Ticks.ToString();
            return localReport;
        }

        public static void AddCounter(string key)                   
        {
            counterTable[key] = new Counter();
        }
        /// <summary>
        /// Adds one sample for averaging; the sum and count updates are two separate atomic
        /// operations.
        /// </summary>
        public static void Accumulate(string key, long value)      
        {
            Interlocked.Add(ref counterTable[key].sum, value);
            Interlocked.Increment(ref counterTable[key].count);
        }

        public static void Increment(string key)                    
        {
            Interlocked.Increment(ref counterTable[key].sum);
        }

        public static void Add(string key, long value)              
        {
            Interlocked.Add(ref counterTable[key].sum, value);
        }

        /// <summary>
        /// A plain assignment rather than an Interlocked call, for gauges such as pool sizes.
        /// </summary>
        public static void Set(string key, long value)              
        {
            counterTable[key].sum = value;
        }

        public static long GetValue(string key)                     
        {
            return counterTable[key].sum;
        }

        /// <summary>
        /// Resets the counter, like reading average directly.
        /// </summary>
        public static double GetAverage(string key)                
        {
            return counterTable[key].average;
        }


    }


}
