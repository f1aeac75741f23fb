using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VeldeNor.Common.Extensions
{
    public static class CommonExtensions
    {
        /// <summary>
        /// The number in the text, or defaultValue when it is empty or not a number.
        /// </summary>
        public static int ToIntDef(this string str, int defaultValue)
        {
            return int.TryParse(str, out var result) ? result : defaultValue;
        }

        public static void AddIfNotExists<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }

        /// <summary>
        /// The date of the nth such weekday of this date's month; past the month's last one, the
        /// last one.
        /// </summary>
        public static DateTime NthDayOf(this DateTime date, int n, DayOfWeek dayOfWeek)
        {
            var first = new DateTime(date.Year, date.Month, 1);
            var result = first.AddDays(((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7 + 7 * (n - 1));
            while (result.Month != date.Month)
                result = result.AddDays(-7);
            return result;
        }

        /// <summary>
        /// Waits for the task at most the timeout. Item1 is true when the task finished in time, with
        /// its result in Item2; on a timeout the given source is cancelled, so the work that holds it
        /// stops at its next check, and Item1 is false.
        /// </summary>
        public static Task<(bool, T)> ToTimeoutAfter<T>(this Task<T> task, TimeSpan timeout, CancellationTokenSource cts)
        {
            return task.ToTimeoutAfter(timeout, cts, cts);
        }

        /// <summary>
        /// As above, cancelling cts on a timeout; the wait also ends, with Item1 false, as soon as
        /// parentCts is cancelled.
        /// </summary>
        public static async Task<(bool, T)> ToTimeoutAfter<T>(this Task<T> task, TimeSpan timeout, CancellationTokenSource cts, CancellationTokenSource parentCts)
        {
            using (var delayCts = CancellationTokenSource.CreateLinkedTokenSource(parentCts.Token))
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, delayCts.Token)) == task)
                {
                    delayCts.Cancel();
                    return (true, await task);
                }
                cts.Cancel();
                return (false, default);
            }
        }
    }
}
