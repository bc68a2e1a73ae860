/*
 * Pairs a DateTime with an IANA zone id from the Tzdb provider and uses NodaTime to derive local
 * and UTC views, calendar boundaries and arithmetic. A Local-kind value is read as wall-clock time
 * in that zone and resolved to an instant leniently; any other kind is taken as UTC. Equality,
 * hashing, ordering and the difference operator all compare the resolved instant, so the zone id
 * plays no part in them. Month, year and day-boundary results are built from the zone's local
 * calendar, while the day-to-millisecond adders move the instant by fixed durations. Derived
 * values are computed on first request and kept in per-instance fields.
 */
using NodaTime;
using NodaTime.TimeZones;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Enumerations;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvinex.Utilities.Iana
{
    public class IanaDateTime : IEquatable<IanaDateTime>, IComparable<IanaDateTime>, IFormattable, IComparable
    {
        public const string TIMEZONE_ID_UTC = "UTC";
        /// <summary>
        /// Built on the first GetTimeZones call and reused afterwards; it maps each zone id to a
        /// display label.
        /// </summary>
        private static IReadOnlyDictionary<string, string> _timeZones;

        /// <summary>
        /// System.DayOfWeek numbers Sunday as 0, while IsoDayOfWeek runs from Monday=1 to Sunday=7,
        /// so a plain cast would turn Sunday into 0, which is not a weekday there. Looking up any
        /// number outside 0 to 6 throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, IsoDayOfWeek> _isoDayOfWeekMapping = new Dictionary<int, IsoDayOfWeek>()
        {
            { 0, IsoDayOfWeek.Sunday },
            { 1, IsoDayOfWeek.Monday },
            { 2, IsoDayOfWeek.Tuesday },
            { 3, IsoDayOfWeek.Wednesday },
            { 4, IsoDayOfWeek.Thursday },
            { 5, IsoDayOfWeek.Friday },
            { 6, IsoDayOfWeek.Saturday },
        };

        /// <summary>
        /// After construction its Kind is only Utc or Local, because both constructors replace
        /// Unspecified with Utc. Local here means wall-clock time in IanaTimeZoneId, not the
        /// machine's zone.
        /// </summary>
        private readonly DateTime _dateTime;
        /// <summary>
        /// The nullable fields below are lazy caches filled by the methods that read them. They
        /// stay valid because _dateTime and IanaTimeZoneId never change after construction.
        /// </summary>
        private DateTimeZone _dateTimeZone;
        private Instant? _instantInTime;
        private DateTime? _dateTimeUniversal;
        private DateTime? _dateTimeLocal;
        private DateTime? _dateUniversal;
        private DateTime? _dateLocal;
        private IanaDateTime _startOfDay;
        private IanaDateTime _endOfDay;
        private IanaDateTime _midDay;
        private IanaDateTime _previousDay;
        private IanaDateTime _nextDay;
        private IanaDateTime _startOfMonth;
        private IanaDateTime _endOfMonth;
        private IanaDateTime _previousMonth;
        private IanaDateTime _nextMonth;
        private IanaDateTime _startOfYear;
        private IanaDateTime _endOfYear;
        private IanaDateTime _previousYear;
        private IanaDateTime _nextYear;
        private LocalDateTime? _localDateTime;
        private LocalDateTime? _monthStart;
        private LocalDateTime? _monthEnd;
        private LocalDate? _localDate;

        private static IDateTimeZoneProvider DefaultTimeZoneProvider
        {
            get { return DateTimeZoneProviders.Tzdb; }
        }

        public string IanaTimeZoneId { get; }

        /// <summary>
        /// An Unspecified DateTime is stored as UTC, not as local time in the zone, so a caller
        /// holding a zone wall-clock time must pass it with Kind Local.
        /// </summary>
        public IanaDateTime(DateTime dateTime, string ianaTimeZoneId)
        {
            IanaTimeZoneId = ianaTimeZoneId;

            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            }

            _dateTime = dateTime;
        }

        /// <summary>
        /// Midnight on the given date, through the full constructor.
        /// </summary>
        public IanaDateTime(int year, int month, int day, DateTimeKind kind = DateTimeKind.Utc, string ianaTimeZoneId = TIMEZONE_ID_UTC)
            : this(year, month, day, 0, 0, 0, kind, ianaTimeZoneId)
        {
        }

        /// <summary>
        /// Unspecified kind is turned into Utc here too, so the value is read as UTC time.
        /// </summary>
        public IanaDateTime(int year, int month, int day, int hour, int minute, int second, DateTimeKind kind = DateTimeKind.Utc, string ianaTimeZoneId = TIMEZONE_ID_UTC)
        {
            IanaTimeZoneId = ianaTimeZoneId;

            if (kind == DateTimeKind.Unspecified)
            {
                kind = DateTimeKind.Utc;
            }

            _dateTime = new DateTime(year, month, day, hour, minute, second, kind);
        }

        public static IanaDateTime FromDateTime(DateTime dateTime, string ianaTimeZoneId)
        {
            return new IanaDateTime(dateTime, ianaTimeZoneId);
        }

        /// <summary>
        /// A Local-kind value is returned untouched; otherwise the instant is shifted into the
        /// zone. The result carries Kind Local but holds the zone's wall clock: 2024-06-01 10:00
        /// UTC in Europe/Berlin gives 12:00.
        /// </summary>
        public DateTime ToLocalTime()
        {
            return _dateTimeLocal ?? (_dateTimeLocal = _dateTime.Kind == DateTimeKind.Local ? _dateTime : DateTime.SpecifyKind(GetLocalDateTime().ToDateTimeUnspecified(), DateTimeKind.Local)).Value;
        }

        /// <summary>
        /// A Utc-kind value is returned as stored; a Local one goes through the lenient instant
        /// resolution.
        /// </summary>
        public DateTime ToUniversalTime()
        {
            return _dateTimeUniversal ?? (_dateTimeUniversal = _dateTime.Kind == DateTimeKind.Local ? GetInstantInTime().ToDateTimeUtc() : _dateTime).Value;
        }

        /// <summary>
        /// Steps the local date back one day while keeping the wall-clock time, then resolves that
        /// time in the zone again. Across a DST change the result therefore lies 23 or 25 hours
        /// away rather than 24.
        /// </summary>
        public IanaDateTime PreviousDay()
        {
            return _previousDay ?? (_previousDay = new IanaDateTime(DateTime.SpecifyKind(GetLocalDateTime().PlusDays(-1).ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId));
        }

        public IanaDateTime NextDay()
        {
            return _nextDay ?? (_nextDay = new IanaDateTime(DateTime.SpecifyKind(GetLocalDateTime().PlusDays(1).ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId));
        }

        /// <summary>
        /// The month and year neighbours delegate to AddMonths and AddYears and cache the result
        /// per instance.
        /// </summary>
        public IanaDateTime PreviousMonth()
        {
            return _previousMonth ?? (_previousMonth = AddMonths(-1));
        }

        public IanaDateTime NextMonth()
        {
            return _nextMonth ?? (_nextMonth = AddMonths(1));
        }

        public IanaDateTime PreviousYear()
        {
            return _previousYear ?? (_previousYear = AddYears(-1));
        }

        public IanaDateTime NextYear()
        {
            return _nextYear ?? (_nextYear = AddYears(1));
        }

        /// <summary>
        /// Both date methods truncate the cached local or UTC DateTime to midnight and keep its
        /// Kind.
        /// </summary>
        public DateTime ToLocalDate()
        {
            return _dateLocal ?? (_dateLocal = ToLocalTime().Date).Value;
        }

        public DateTime ToUniversalDate()
        {
            return _dateUniversal ?? (_dateUniversal = ToUniversalTime().Date).Value;
        }

        /// <summary>
        /// GetMonthStart keeps the time of day, so .Date cuts it to midnight on the 1st.
        /// </summary>
        public IanaDateTime StartOfMonth()
        {
            return _startOfMonth ?? (_startOfMonth = new IanaDateTime(DateTime.SpecifyKind(GetMonthStart().ToDateTimeUnspecified().Date, DateTimeKind.Local), IanaTimeZoneId));
        }

        /// <summary>
        /// Gives midnight at the start of the month's last day, e.g. 2024-02-29 00:00 for any
        /// February 2024 value.
        /// </summary>
        public IanaDateTime EndOfMonth()
        {
            return _endOfMonth ?? (_endOfMonth = new IanaDateTime(DateTime.SpecifyKind(GetMonthEnd().ToDateTimeUnspecified().Date, DateTimeKind.Local), IanaTimeZoneId));
        }

        public IanaDateTime StartOfYear()
        {
            return _startOfYear ?? (_startOfYear = new IanaDateTime(GetLocalDateTime().Year, 1, 1, DateTimeKind.Local, IanaTimeZoneId));
        }

        /// <summary>
        /// The cached field holds next year's 1 January at local midnight, and the millisecond is
        /// taken off on every call, so 2024 gives 2024-12-31 23:59:59.999 local.
        /// </summary>
        public IanaDateTime EndOfYear()
        {
            return (_endOfYear ?? (_endOfYear = new IanaDateTime(GetLocalDateTime().Year + 1, 1, 1, DateTimeKind.Local, IanaTimeZoneId))).AddMilliSeconds(-1);
        }

        /// <summary>
        /// If local midnight falls in a DST gap, the lenient resolution moves it forward by the gap
        /// length.
        /// </summary>
        public IanaDateTime StartOfDay()
        {
            return _startOfDay ?? (_startOfDay = new IanaDateTime(DateTime.SpecifyKind(GetLocalDate().ToDateTimeUnspecified().Date, DateTimeKind.Local), IanaTimeZoneId));
        }

        public IanaDateTime EndOfDay()
        {
            // The next local midnight less one millisecond, the last moment of the day.
            return _endOfDay ?? (_endOfDay = new IanaDateTime(DateTime.SpecifyKind(GetLocalDate().PlusDays(1).AtMidnight().ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId).AddMilliSeconds(-1));
        }

        public IanaDateTime MidDay()
        {
            // Noon local on the same day.
            return _midDay ?? (_midDay = new IanaDateTime(GetLocalDateTime().Year, GetLocalDateTime().Month, GetLocalDateTime().Day, 12, 0, 0, DateTimeKind.Local, IanaTimeZoneId));
        }

        /// <summary>
        /// Walks from the day before the month start, so Next lands on the first matching weekday
        /// of the month and each extra step adds a week. Last calls Previous on the day after the
        /// month end and so gives the last matching weekday of the month. Sequence values without
        /// their own case act as First.
        /// </summary>
        public IanaDateTime FromSequence(Sequence sequence, DayOfWeek dayOfWeek)
        {
            // Worked case: June 2024 starts on a Saturday, so for Saturday the walk begins on
            // Friday 31 May. Next gives 1 June, Second gives 8 June, and Last steps back from 1
            // July to 29 June.
            var isoDayOfWeek = GetIsoDayOfWeek(dayOfWeek);
            // The month start keeps this value's time of day, and Next and Previous keep it too,
            // so the result has the same wall-clock time.
            var localDateTime = GetMonthStart().PlusDays(-1);

            switch (sequence)
            {
                case Sequence.Second:
                    for (var i = 1; i <= 2; i++)
                    {
                        localDateTime = localDateTime.Next(isoDayOfWeek);
                    }
                    break;

                case Sequence.Third:
                    for (var i = 1; i <= 3; i++)
                    {
                        localDateTime = localDateTime.Next(isoDayOfWeek);
                    }
                    break;

                case Sequence.Fourth:
                    for (var i = 1; i <= 4; i++)
                    {
                        localDateTime = localDateTime.Next(isoDayOfWeek);
                    }
                    break;

                case Sequence.Last:
                    localDateTime = GetMonthEnd().PlusDays(1).Previous(isoDayOfWeek);
                    break;

                default:
                    localDateTime = localDateTime.Next(isoDayOfWeek);
                    break;
            }

            // Built as Local kind, so the wall-clock time is resolved in the zone leniently.
            return new IanaDateTime(DateTime.SpecifyKind(localDateTime.ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId);
        }

        /// <summary>
        /// Moves the instant by an exact elapsed time and returns a Utc-kind value in the same
        /// zone. The - operator passes a negated span here.
        /// </summary>
        public IanaDateTime AddDuration(TimeSpan timeSpan)
        {
            var instant = GetInstantInTime();

            instant = instant.Plus(Duration.FromTimeSpan(timeSpan));

            return new IanaDateTime(instant.ToDateTimeUtc(), IanaTimeZoneId);
        }

        public IanaDateTime AddYears(int years)
        {
            // Year arithmetic runs on the local wall-clock value in the zone, so 2024-01-01 plus one
            // year gives 2025-01-01 and 2024-02-29 gives 2025-02-28. The day, hour, minute, second
            // and millisecond adders below step by fixed-length durations.
            var localDateTime = GetLocalDateTime().PlusYears(years);

            return new IanaDateTime(DateTime.SpecifyKind(localDateTime.ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId);
        }

        /// <summary>
        /// Results keep the local day and time of this value, clamped to the end of the target
        /// month: 2024-01-31 plus one month gives 2024-02-29.
        /// </summary>
        public IanaDateTime AddMonths(int months)
        {
            // Month arithmetic runs on the local wall-clock value in the zone.
            var localDateTime = GetLocalDateTime().PlusMonths(months);

            return new IanaDateTime(DateTime.SpecifyKind(localDateTime.ToDateTimeUnspecified(), DateTimeKind.Local), IanaTimeZoneId);
        }

        /// <summary>
        /// Days are fixed 24-hour durations on the instant, so in Europe/Berlin 2024-03-30 12:00
        /// plus one day gives 2024-03-31 13:00 local. Both branches move by the same signed amount,
        /// zero returns an equal value, and results are Utc kind.
        /// </summary>
        public IanaDateTime AddDays(int days)
        {
            DateTime dateTime;

            if (days <= 0)
            {
                var instant = GetInstantInTime();

                instant = instant.Minus(Duration.FromDays(-days));

                dateTime = instant.ToDateTimeUtc();
            }
            else
            {
                var instant = GetInstantInTime();

                instant = instant.Plus(Duration.FromDays(days));

                dateTime = instant.ToDateTimeUtc();
            }

            return new IanaDateTime(dateTime, IanaTimeZoneId);
        }

        /// <summary>
        /// Follows the same instant-based pattern as AddDays, using hour durations; the result is
        /// Utc kind in the same zone.
        /// </summary>
        public IanaDateTime AddHours(int hours)
        {
            DateTime dateTime;

            if (hours <= 0)
            {
                var instant = GetInstantInTime();

                instant = instant.Minus(Duration.FromHours(-hours));

                dateTime = instant.ToDateTimeUtc();
            }
            else
            {
                var instant = GetInstantInTime();

                instant = instant.Plus(Duration.FromHours(hours));

                dateTime = instant.ToDateTimeUtc();
            }

            return new IanaDateTime(dateTime, IanaTimeZoneId);
        }

        public IanaDateTime AddMinutes(int minutes)
        {
            DateTime dateTime;

            if (minutes <= 0)
            {
                var instant = GetInstantInTime();

                instant = instant.Minus(Duration.FromMinutes(-minutes));

                dateTime = instant.ToDateTimeUtc();
            }
            else
            {
                var instant = GetInstantInTime();

                instant = instant.Plus(Duration.FromMinutes(minutes));

                dateTime = instant.ToDateTimeUtc();
            }

            return new IanaDateTime(dateTime, IanaTimeZoneId);
        }

        public IanaDateTime AddSeconds(int seconds)
        {
            DateTime dateTime;

            if (seconds <= 0)
            {
                var instant = GetInstantInTime();

                instant = instant.Minus(Duration.FromSeconds(-seconds));

                dateTime = instant.ToDateTimeUtc();
            }
            else
            {
                var instant = GetInstantInTime();

                instant = instant.Plus(Duration.FromSeconds(seconds));

                dateTime = instant.ToDateTimeUtc();
            }

            return new IanaDateTime(dateTime, IanaTimeZoneId);
        }

        /// <summary>
        /// EndOfDay and EndOfYear subtract their one millisecond through this method.
        /// </summary>
        public IanaDateTime AddMilliSeconds(int milliSeconds)
        {
            DateTime dateTime;

            if (milliSeconds <= 0)
            {
                var instant = GetInstantInTime();

                instant = instant.Minus(Duration.FromMilliseconds(-milliSeconds));

                dateTime = instant.ToDateTimeUtc();
            }
            else
            {
                var instant = GetInstantInTime();

                instant = instant.Plus(Duration.FromMilliseconds(milliSeconds));

                dateTime = instant.ToDateTimeUtc();
            }

            return new IanaDateTime(dateTime, IanaTimeZoneId);
        }

        /// <summary>
        /// Orders by instant only, so values in different zones compare by the moment they denote;
        /// other must not be null.
        /// </summary>
        public int CompareTo(IanaDateTime other)
        {
            return GetInstantInTime().CompareTo(other.GetInstantInTime());
        }

        public static IanaDateTime operator +(IanaDateTime left, TimeSpan right)
        {
            return left.AddDuration(right);
        }

        /// <summary>
        /// Returns the elapsed time between the two instants, independent of either zone id.
        /// </summary>
        public static TimeSpan operator -(IanaDateTime left, IanaDateTime right)
        {
            return (left.GetInstantInTime() - right.GetInstantInTime()).ToTimeSpan();
        }

        public static IanaDateTime operator -(IanaDateTime left, TimeSpan right)
        {
            return left.AddDuration(-right);
        }

        /// <summary>
        /// Two nulls compare equal and one null compares unequal, because the null-conditional
        /// yields a nullable Instant.
        /// </summary>
        public static bool operator ==(IanaDateTime left, IanaDateTime right)
        {
            return left?.GetInstantInTime() == right?.GetInstantInTime();
        }

        public static bool operator !=(IanaDateTime left, IanaDateTime right)
        {
            return left?.GetInstantInTime() != right?.GetInstantInTime();
        }

        /// <summary>
        /// The ordering operators read both operands directly, so both must be non-null.
        /// </summary>
        public static bool operator <(IanaDateTime left, IanaDateTime right)
        {
            return left.GetInstantInTime() < right.GetInstantInTime();
        }

        public static bool operator >(IanaDateTime left, IanaDateTime right)
        {
            return left.GetInstantInTime() > right.GetInstantInTime();
        }

        public static bool operator <=(IanaDateTime left, IanaDateTime right)
        {
            return left.GetInstantInTime() <= right.GetInstantInTime();
        }

        public static bool operator >=(IanaDateTime left, IanaDateTime right)
        {
            return left.GetInstantInTime() >= right.GetInstantInTime();
        }

        private Instant GetInstantInTime()
        {
            // A Local-kind value is read as wall-clock time in the zone: skipped times move
            // forward by the gap and ambiguous ones take the earlier offset. Otherwise the
            // DateTime is read as UTC.
            return _instantInTime ?? (_instantInTime = _dateTime.Kind == DateTimeKind.Local ? NodaTime.LocalDateTime.FromDateTime(_dateTime).InZoneLeniently(GetDateTimeZone()).ToInstant() : Instant.FromDateTimeUtc(_dateTime)).Value;
        }

        private DateTimeZone GetDateTimeZone()
        {
            // GetZoneOrNull gives null for an id Tzdb does not know.
            return _dateTimeZone ?? (_dateTimeZone = DefaultTimeZoneProvider.GetZoneOrNull(IanaTimeZoneId));
        }

        private LocalDateTime GetLocalDateTime()
        {
            return _localDateTime ?? (_localDateTime = GetInstantInTime().InZone(GetDateTimeZone()).LocalDateTime).Value;
        }

        private LocalDate GetLocalDate()
        {
            return _localDate ?? (_localDate = GetLocalDateTime().Date).Value;
        }

        private LocalDateTime GetMonthStart()
        {
            // The adjuster changes only the date, so the time of day is kept.
            return _monthStart ?? (_monthStart = GetLocalDateTime().With(DateAdjusters.StartOfMonth)).Value;
        }

        private LocalDateTime GetMonthEnd()
        {
            return _monthEnd ?? (_monthEnd = GetLocalDateTime().With(DateAdjusters.EndOfMonth)).Value;
        }

        private IsoDayOfWeek GetIsoDayOfWeek(DayOfWeek dayOfWeek)
        {
            return _isoDayOfWeekMapping[(int)dayOfWeek];
        }

        /// <summary>
        /// obj must be an IanaDateTime, because the as-cast yields null for anything else.
        /// </summary>
        public int CompareTo(object obj)
        {
            return GetInstantInTime().CompareTo((obj as IanaDateTime).GetInstantInTime());
        }

        /// <summary>
        /// Hashes the instant to match Equals, so equal values in different zones share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return GetInstantInTime().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Anything other than an IanaDateTime returns false.
            return obj is IanaDateTime other && GetInstantInTime().Equals(other.GetInstantInTime());
        }

        public bool Equals(IanaDateTime other)
        {
            return !ReferenceEquals(other, null) && GetInstantInTime().Equals(other.GetInstantInTime());
        }

        /// <summary>
        /// Formats the instant alone, which NodaTime renders in UTC; the zone id is not used.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return GetInstantInTime().ToString(format, formatProvider);
        }

        /// <summary>
        /// Shows the local time and zone id, plus the UTC time unless the zone id is UTC in any
        /// letter case, e.g. "2024-06-01 12:00:00 Europe/Berlin 2024-06-01 10:00:00 (UTC)".
        /// </summary>
        public override string ToString()
        {
            return $"{ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")} {IanaTimeZoneId}" + (!TIMEZONE_ID_UTC.Equals(IanaTimeZoneId, StringComparison.OrdinalIgnoreCase) ? $" {ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")} (UTC)" : string.Empty);
        }

        /// <summary>
        /// The full list built on the first call is cached for every later call, and each call
        /// filters it by its own country code. Offsets are standard offsets at that moment,
        /// ignoring daylight time, and entries are sorted by offset then id.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetTimeZones(string countryCode)
        {
            if (_timeZones == null)
            {
                // Offsets are read at the moment of the first call, so a zone whose standard
                // offset later changes keeps the label from that moment.
                var now = NodaTime.SystemClock.Instance.GetCurrentInstant();
                var tzdb = DateTimeZoneProviders.Tzdb;

                // Labels take the form "(+01:00) Europe/Berlin", with the offset before the zone
                // id.
                var timeZoneList = TzdbDateTimeZoneSource.Default
                    .ZoneLocations
                    .Select(location => new { location, zoneId = location.ZoneId })
                    .Select(a => new { a, tz = tzdb[a.zoneId] })
                    .Select(a => new { a, offset = a.tz.GetZoneInterval(now).StandardOffset })
                    .OrderBy(a => a.offset)
                    .ThenBy(a => a.a.a.zoneId)
                    .Select(a => new { Id = a.a.a.zoneId, DisplayValue = $"({a.offset:+HH:mm}) {a.a.a.zoneId}" });

                _timeZones = timeZoneList.ToDictionary(x => x.Id, x => x.DisplayValue);
            }

            // The cached keys are zone ids; a country code keeps the ids located in that country,
            // ignoring case.
            return countryCode.IsNullOrWhiteSpace() ? _timeZones : _timeZones.Where(item => TzdbDateTimeZoneSource.Default.ZoneLocations.Any(location => location.ZoneId == item.Key && countryCode.Equals(location.CountryCode, StringComparison.OrdinalIgnoreCase))).ToDictionary(item => item.Key, item => item.Value);
        }
    }
}
