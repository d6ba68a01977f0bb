/*
 * Pairs a DateTime with whole-number bucket counts by minute, hour, day and month, which
 * CountExtensions computes. Any two times inside the same bucket give the same number.
 */
using System;

namespace MIROVIA.Core
{
    public interface IDayCount
    {
        DateTime DateTime { set; get; }

        int DayCount { set; get; }

        int MonthCount { set; get; }
    }

    public interface IHourCount
    {
        DateTime DateTime { set; get; }

        int HourCount { set; get; }

        int DayCount { set; get; }

        int MonthCount { set; get; }
    }

    public interface IMinuteCount
    {
        DateTime DateTime { set; get; }

        int MinuteCount { set; get; }

        int HourCount { set; get; }

        int DayCount { set; get; }

        int MonthCount { set; get; }
    }

    public interface IDateRangeCount
    {
        DateTime DateStarted { get; }

        DateTime DateEnded { get; }

        int StartedMinuteCount { set; get; }

        int EndedMinuteCount { set; get; }
    }

    /// <summary>
    /// Time buckets counted from DateTime.MinValue: two times in the same bucket give the same count.
    /// </summary>
    public static class CountExtensions
    {
        /// <summary>
        /// Integer division drops the remainder, so every tick within one minute maps to the same
        /// count.
        /// </summary>
        public static int ToMinuteCount(this DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerMinute);

        public static int ToHourCount(this DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerHour);

        public static int ToDayCount(this DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerDay);

        /// <summary>
        /// Months are counted from year 0, so month 1 of year 1 gives 1 * 12 + 1 - 1 = 12, and each
        /// later month adds one.
        /// </summary>
        public static int ToMonthCount(this DateTime date) => date.Year * 12 + date.Month - 1;
    }
}
