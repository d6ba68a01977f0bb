/*
 * Stamps audit data on entities before they are saved. It fills user and creation fields, default
 * dates and derived minute, hour, day and month counts, and ids and locale groups that are still
 * zero. TrackingEntity works on one change-tracker entry and uses its Added state to choose
 * between setting creation values and protecting the stored ones. The Tracking overloads only set
 * the user fields and are the lighter path for callers that already hold a user id.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace MIROVIA.SQL;

public static class TrackingExtentions
{
    public static void Tracking<TSource>(this TSource source, ClaimsPrincipal? user)
        => source.Tracking(user.GetUserId());

    public static void Tracking<TSource>(this TSource source, long userId)
    {
        // A zero id means there is no user, so the existing user fields are kept.
        if (userId == 0) return;

        if (source is ITrackingBase item)
        {
            if (item.UserCreated != userId) item.UserCreated = userId;
            if (item.UserUpdated != userId) item.UserUpdated = userId;
        }
    }

    /// <summary>
    /// https://docs.microsoft.com/en-us/ef/core/saving/basic#disconnected-entities
    /// </summary>
    public static void TrackingEntity(this DbContext dbContext, Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry item, long userId = 0)
    {
        // Only the first matching interface branch runs. The derived counts are rewritten only
        // when the count at that branch's own level changed. For example, moving DateTime within
        // the same minute leaves the minute, hour, day and month counts as they are.
        if (item.Entity is IMinuteCount minuteCount)
        {
            // An unset DateTime is taken as the save time before any count is derived from it.
            if (minuteCount.DateTime == default) minuteCount.DateTime = DateTime.Now;
            var minuteCounts = minuteCount.DateTime.ToMinuteCount();
            if (minuteCounts != minuteCount.MinuteCount)
            {
                minuteCount.MinuteCount = minuteCounts;
                minuteCount.HourCount = minuteCount.DateTime.ToHourCount();
                minuteCount.DayCount = minuteCount.DateTime.ToDayCount();
                minuteCount.MonthCount = minuteCount.DateTime.ToMonthCount();
            }
        }
        else if (item.Entity is IHourCount hourCount)
        {
            if (hourCount.DateTime == default) hourCount.DateTime = DateTime.Now;
            var hourCounts = hourCount.DateTime.ToHourCount();
            if (hourCounts != hourCount.HourCount)
            {
                hourCount.HourCount = hourCounts;
                hourCount.DayCount = hourCount.DateTime.ToDayCount();
                hourCount.MonthCount = hourCount.DateTime.ToMonthCount();
            }
        }
        else if (item.Entity is IDayCount dayCount)
        {
            if (dayCount.DateTime == default) dayCount.DateTime = DateTime.Now;
            var dayCounts = dayCount.DateTime.ToDayCount();
            if (dayCounts != dayCount.DayCount)
            {
                dayCount.DayCount = dayCounts;
                dayCount.MonthCount = dayCount.DateTime.ToMonthCount();
            }
        }

        // The start count is rewritten only when it changed; the end count is refreshed on every
        // save, so a changed DateEnded alone still gets its EndedMinuteCount.
        if (item.Entity is IDateRangeCount dateRangeCount)
        {
            var startedMinuteCount = dateRangeCount.DateStarted.ToMinuteCount();
            if (startedMinuteCount != dateRangeCount.StartedMinuteCount)
            {
                dateRangeCount.StartedMinuteCount = startedMinuteCount;
            }
            dateRangeCount.EndedMinuteCount = dateRangeCount.DateEnded.ToMinuteCount();
        }

        // A zero long id or an empty Guid gets a freshly generated value before insert.
        if (item.Entity is IId<long> idLong && idLong.Id == 0)
            idLong.Id = Core.Long.NewLong();
        else if (item.Entity is IId<Guid> idGuid && idGuid.Id == default)
            idGuid.Id = Guid.NewGuid();


        if (item.Entity is ITrackingBase tracking)
        {
            if (item.State == EntityState.Added)
            {
                if (item.Entity is ILocalization localization)
                {
                    // A new localized entity with no group starts a new LocaleGroupId.
                    if (localization.LocaleGroupId == 0)
                        localization.LocaleGroupId = Core.Long.NewLong();
                }
                tracking.DateCreated = DateTime.Now;
                if (userId != 0) tracking.UserCreated = userId;
            }
            else
            {
                // Marking both creation fields unmodified stops an update of a detached entity
                // from overwriting the stored creator and creation date.
                dbContext.Entry(tracking).Property(x => x.UserCreated).IsModified = false;
                dbContext.Entry(tracking).Property(x => x.DateCreated).IsModified = false;
            }

            // New entities left at Status 0 become 2, so the StatusExtensions filters, which keep
            // only Status > 0, can see them.
            if (tracking.Status == 0 && item.State == EntityState.Added)
                tracking.Status = 2;

            tracking.DateUpdated = DateTime.Now;
            // DateUpdated is set on every save, but UserUpdated changes only when a user id is
            // known.
            if (userId != 0 && tracking.UserUpdated != userId) tracking.UserUpdated = userId;
        }



    }
}
