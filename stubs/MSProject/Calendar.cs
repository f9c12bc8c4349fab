// Stand-in for the MS Project host (not MS Project): base calendars with week days, shifts and
// exceptions, and the working-time arithmetic the host's scheduling uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    public class Calendar
    {
        internal readonly WeekDay[] Days = new WeekDay[7];
        internal readonly List<Exception> ExceptionList = new List<Exception>();
        internal Calendar(string name)
        {
            Name = name;
            for (int i = 0; i < 7; i++)
            {
                Days[i] = new WeekDay(i + 1);
            }
        }

        /// <summary>Monday to Friday, 08:00-12:00 and 13:00-17:00.</summary>
        internal static Calendar CreateStandard(string name)
        {
            var cal = new Calendar(name);
            for (int i = 1; i <= 5; i++)
            {
                cal.Days[i].SetShifts(new[] { new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), new TimeSpan(13, 0, 0), new TimeSpan(17, 0, 0) });
            }
            return cal;
        }

        public string Name { get; set; }

        public WeekDays WeekDays => new WeekDays(Days);

        public Exceptions Exceptions => new Exceptions(ExceptionList);

        /// <summary>The working intervals of one day: an exception covering it wins over the week day.</summary>
        internal List<Tuple<DateTime, DateTime>> IntervalsOn(DateTime day)
        {
            day = day.Date;
            // Overlapping exceptions are accepted here, and the one added last decides the day.
            // Project itself refuses to create an exception that overlaps another on the same
            // calendar.
            var ex = ExceptionList.LastOrDefault(e => e.StartDate.Date <= day && e.FinishDate.Date >= day);
            var shifts = ex != null ? ex.Shifts : Days[(int)day.DayOfWeek].Shifts;
            return shifts.Where(s => s.IsSet && s.To > s.From)
                .Select(s => Tuple.Create(day + s.From, day + s.To))
                .OrderBy(t => t.Item1)
                .ToList();
        }

        private const int SearchDays = 366 * 30;

        internal DateTime NextWorkingMoment(DateTime moment)
        {
            for (int d = 0; d < SearchDays; d++)
            {
                foreach (var iv in IntervalsOn(moment.Date.AddDays(d)))
                {
                    if (iv.Item2 > moment) return iv.Item1 > moment ? iv.Item1 : moment;
                }
            }
            return moment;
        }

        /// <summary>Moves forward (or back, for negative minutes) through working time only.</summary>
        internal DateTime AddWorkingMinutes(DateTime from, double minutes)
        {
            if (Math.Abs(minutes) < 0.0001) return from;
            double left = Math.Abs(minutes);
            if (minutes > 0)
            {
                for (int d = 0; d < SearchDays; d++)
                {
                    foreach (var iv in IntervalsOn(from.Date.AddDays(d)))
                    {
                        if (iv.Item2 <= from) continue;
                        var s = iv.Item1 > from ? iv.Item1 : from;
                        double avail = (iv.Item2 - s).TotalMinutes;
                        if (avail >= left) return s.AddMinutes(left);
                        left -= avail;
                    }
                }
                return from.AddMinutes(minutes);
            }
            for (int d = 0; d < SearchDays; d++)
            {
                var intervals = IntervalsOn(from.Date.AddDays(-d));
                for (int i = intervals.Count - 1; i >= 0; i--)
                {
                    var iv = intervals[i];
                    if (iv.Item1 >= from) continue;
                    var e = iv.Item2 < from ? iv.Item2 : from;
                    double avail = (e - iv.Item1).TotalMinutes;
                    if (avail >= left) return e.AddMinutes(-left);
                    left -= avail;
                }
            }
            return from.AddMinutes(minutes);
        }

        /// <summary>Working minutes between two moments (never negative).</summary>
        internal double WorkingMinutesBetween(DateTime a, DateTime b)
        {
            if (b < a) { var t = a; a = b; b = t; }
            double total = 0;
            for (var day = a.Date; day <= b.Date; day = day.AddDays(1))
            {
                foreach (var iv in IntervalsOn(day))
                {
                    var s = iv.Item1 > a ? iv.Item1 : a;
                    var e = iv.Item2 < b ? iv.Item2 : b;
                    if (e > s) total += (e - s).TotalMinutes;
                }
            }
            return total;
        }
    }

    /// <summary>The calendars of a project (1-based).</summary>
    public class Calendars : IEnumerable
    {
        private readonly List<Calendar> _list;

        internal Calendars(List<Calendar> list)
        {
            _list = list;
        }

        public int Count => _list.Count;

        /// <summary>
        /// A name that matches no calendar gives null in this stub, whereas the Project collection
        /// raises an error for an unknown name.
        /// </summary>
        public Calendar this[object Index] => Index is string s
            ? _list.FirstOrDefault(c => string.Equals(c.Name, s, StringComparison.OrdinalIgnoreCase))
            : _list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    /// <summary>The seven week days; Index 1 is Sunday, 7 is Saturday.</summary>
    public class WeekDays : IEnumerable
    {
        private readonly WeekDay[] _days;

        internal WeekDays(WeekDay[] days)
        {
            _days = days;
        }

        public int Count => _days.Length;

        public WeekDay this[object Index] => _days[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator GetEnumerator() => _days.GetEnumerator();
    }

    /// <summary>Something with up to five working shifts: a week day or an exception.</summary>
    public abstract class ShiftHolder
    {
        internal readonly Shift[] Shifts = { new Shift(), new Shift(), new Shift(), new Shift(), new Shift() };

        public Shift Shift1 => Shifts[0];
        public Shift Shift2 => Shifts[1];
        public Shift Shift3 => Shifts[2];
        public Shift Shift4 => Shifts[3];
        public Shift Shift5 => Shifts[4];

        /// <summary>Sets shifts from pairs of times (start, finish, start, finish...); the rest are cleared.</summary>
        internal void SetShifts(IList<TimeSpan> times)
        {
            for (int i = 0; i < Shifts.Length; i++)
            {
                bool set = i * 2 + 1 < times.Count;
                Shifts[i].IsSet = set;
                Shifts[i].From = set ? times[i * 2] : TimeSpan.Zero;
                Shifts[i].To = set ? times[i * 2 + 1] : TimeSpan.Zero;
            }
        }
    }

    public class WeekDay : ShiftHolder
    {
        internal WeekDay(int index)
        {
            Index = index;
        }

        public int Index { get; }

        public bool Working
        {
            get => Shifts.Any(s => s.IsSet && s.To > s.From);
            set
            {
                if (!value) SetShifts(new TimeSpan[0]);
                else if (!Working) SetShifts(new[] { new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), new TimeSpan(13, 0, 0), new TimeSpan(17, 0, 0) });
            }
        }
    }

    /// <summary>A calendar exception: a date range that is non-working, or working on its own shifts.</summary>
    public class Exception : ShiftHolder
    {
        /// <summary>
        /// Each exception here is one contiguous date span, and it is read by date alone. The
        /// Project exception also carries a recurrence type and a number of occurrences, which this
        /// stub does not model.
        /// </summary>
        internal DateTime StartDate;
        internal DateTime FinishDate;

        public string Name { get; set; }

        public dynamic Start => StartDate;

        public dynamic Finish => FinishDate;
    }

    public class Exceptions : IEnumerable
    {
        private readonly List<Exception> _list;

        internal Exceptions(List<Exception> list)
        {
            _list = list;
        }

        public int Count => _list.Count;

        public Exception this[object Index] => _list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    /// <summary>One working shift; Start and Finish answer a time of day ("08:00") or "NA" when unused.</summary>
    public class Shift
    {
        internal bool IsSet;
        internal TimeSpan From;
        internal TimeSpan To;

        public dynamic Start => IsSet ? From.ToString(@"hh\:mm", CultureInfo.InvariantCulture) : Task.NotAvailable;

        public dynamic Finish => IsSet ? (To >= TimeSpan.FromHours(24) ? "00:00" : To.ToString(@"hh\:mm", CultureInfo.InvariantCulture)) : Task.NotAvailable;
    }
}
