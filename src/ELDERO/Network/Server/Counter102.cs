using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

namespace ELDERO.Network.Server
{
    class Counter
    {
        public long sum;      //(0)
        public long count;    //(1)
        public double average { get {
            {
                long localSum = Interlocked.Exchange(ref sum, 0);
                long localCount = Interlocked.Exchange(ref count, 0);
                if (localCount > 0)     
                    return (double)localSum / localCount;   //(2)
                else    
                    return 0;   //(3)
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

        static Counter102()
        {
            counterTable = new Dictionary<string,Counter>();

            lastReportingTime = DateTime.MinValue;
            recentReportList = new List<Dictionary<string, long>>();

            foreach (FieldInfo f in typeof(CounterNames).GetFields())   //(1)
            {
                string countername = (string)f.GetValue(null);
                AddCounter(countername);
            }
        }

        public static Dictionary<string, string> MakeReport()       
        {
            Dictionary<string,string> localReport = new Dictionary<string, string>();

            foreach (string key in counterTable.Keys)                   
            {
                Counter counter = counterTable[key];
                if (counter.count > 0)                                  //(1)
                {
                    localReport[key] = counter.average.ToString("0.00");
                }
                else                                                    //(2)
                {
                    localReport[key] = counter.sum.ToString();
                }
            }
            localReport["NowTick"] = DateTime.Now.Ticks.ToString();     //(3)
            return localReport;                                         //(4)
        }

        public static void AddCounter(string key)                   
        {
            counterTable[key] = new Counter();                      //(1)
        }
        public static void Accumulate(string key, long value)      
        {
            Interlocked.Add(ref counterTable[key].sum, value);      //(1)
            Interlocked.Increment(ref counterTable[key].count);     //(2)
        }

        public static void Increment(string key)                    
        {
            Interlocked.Increment(ref counterTable[key].sum);       //(1)
        }

        public static void Add(string key, long value)              
        {
            Interlocked.Add(ref counterTable[key].sum, value);      //(1)
        }

        public static void Set(string key, long value)              
        {
            counterTable[key].sum = value;                          //(1)
        }

        public static long GetValue(string key)                     
        {
            return counterTable[key].sum;                           //(1)
        }

        public static double GetAverage(string key)                
        {
            return counterTable[key].average;                       //(1)
        }


    }


}
