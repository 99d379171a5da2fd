/*
 * Buffers formatted log lines in one shared in-memory queue and writes them out only when
 * FlushAsync is called, using a flusher that can be replaced. WriteLine stamps each message with
 * the current time, adds the prefix when one is set, and enqueues it. Callers must call FlushAsync
 * from time to time, or lines pile up until the size cap drops the oldest. By default lines go to
 * the console. UseDailyLogFile switches output to one appended file per day and sets the prefix to
 * the host's first IPv4 address.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ELDERO.Network.Server
{
    public static class Logger102
    {
        static ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();

        static string prefix;

        public static void SetPrefix(string text)
        {
            prefix = text;
        }

        static Task FlushToConsole(ConcurrentQueue<string> queue)
        {
            // Only as many lines as were queued at this point are drained, so lines added during
            // the flush wait for the next call.
            var count = queue.Count;

            if (count > 0)
            {
                var text = default(string);

                for (var i = 0; i < count; ++i)
                {
                    if (!queue.TryDequeue(out text))
                    {
                        break;
                    }

                    Console.Write(text);
                }
            }

            return Task.FromResult(0);
        }

        static DateTime dailyLogDate = DateTime.MinValue;
        static async Task FlushToDailyLogFile(ConcurrentQueue<string> queue)
        {
            var count = queue.Count;

            if (count > 0)
            {
                var now = DateTime.Now;

                // The path is built on first use and rebuilt when the day of year changes; month 3
                // and day 5 give a file name ending in -03-05.txt inside dailyLogFolder.
                if ((dailyLogPath == null) || (now.DayOfYear != dailyLogDate.DayOfYear))
                {
                    dailyLogDate = now;
                    dailyLogPath = string.Format(@"{0}\{1}-{2:00}-{3:00}.txt",
                        dailyLogFolder, now.Year, now.Month, now.Day);
                }

                var text = default(string);

                // The file is opened and closed on every flush, so each flush appends to whatever
                // is already there.
                using (var writer = new StreamWriter(dailyLogPath, append: true, encoding: Encoding.UTF8))
                {
                    for (var i = 0; i < count; ++i)
                    {
                        if (!queue.TryDequeue(out text))
                        {
                            break;
                        }

                        await writer.WriteAsync(text);
                    }
                }
            }
        }

        /// <summary>
        /// Read on every FlushAsync call, so a flusher set by UseDailyLogFile or SetFlusher applies
        /// from the next flush on.
        /// </summary>
        static Func<ConcurrentQueue<string>, Task> asyncFlusher = FlushToConsole;

        static string dailyLogFolder;
        static string dailyLogPath;

        public static void UseDailyLogFile(string folder)
        {
            // If the host has no IPv4 address, the prefix becomes null and WriteLine leaves that
            // bracket out.
            dailyLogFolder = folder;

            // Set the prefix with the LAN IP.
            prefix = Dns.GetHostEntry(Dns.GetHostName())
                        .AddressList
                        .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                        ?.ToString();

            asyncFlusher = FlushToDailyLogFile;
        }

        public static void SetFlusher(Func<ConcurrentQueue<string>, Task> newFlusher)
        {
            asyncFlusher = newFlusher;
        }

        public static Task FlushAsync()
        {
            return asyncFlusher(logQueue);
        }

        public static void WriteException(Exception e)
        {
            WriteLine("{0}", e);
        }

        public static void WriteLine(string logFormat, params object[] args)
        {
            try
            {
                // A bad format string or any other exception is caught below, and the message is
                // silently dropped.
                var text = string.Format(logFormat, args);

                if (prefix != null)
                {
                    text = string.Format("[{0}] [{1}] [{2}]\r\n", DateTime.Now, prefix, text);
                }
                else
                {
                    text = string.Format("[{0}] [{1}]\r\n", DateTime.Now, text);
                }

                logQueue.Enqueue(text);

                // Once the queue holds more than 10000 lines, each new line makes the oldest one
                // be discarded.
                if (logQueue.Count > 10000)
                {
                    var dummy = default(string);
                    logQueue.TryDequeue(out dummy);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
