/*
 * The risk forecast of the S-curve form: a Monte Carlo run over the unfinished tasks of the
 * snapshot (or of one work package). Each run draws a productivity factor per task from a
 * triangular distribution (0.85, 1.0, 1.6) and stretches the task's remaining working time by it
 * from the status date; the finish of a run is its latest task. The dialog shows the P50, P80 and
 * P90 finish dates against the planned finish and a histogram of the runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.UI
{
    public class MonteCarloForecastResult
    {
        public DateTime StatusDate { get; set; }
        public DateTime? PlannedFinish { get; set; }
        public int Iterations { get; set; }
        public int TaskCount { get; set; }
        public List<DateTime> Finishes { get; set; } = new List<DateTime>();
        public DateTime P50 { get; set; }
        public DateTime P80 { get; set; }
        public DateTime P90 { get; set; }

        /// <summary>Share of runs that finish on or before the planned finish (0..1).</summary>
        public double OnTimeProbability { get; set; }
    }

    public class MonteCarloForecastDialog : Form
    {
        private readonly MonteCarloForecastResult _forecast;

        public MonteCarloForecastDialog(ProjectSnapshot snapshot, SCurveResult result, WorkPackageScope scope, int? cloudProjectId, string cloudProjectFolder, string projectIdentifier)
        {
            DateTime status = result?.StatusDate ?? snapshot?.StatusDate ?? DateTime.Today;
            _forecast = RunForecast(snapshot, scope, status, result?.PlannedFinishDate, 2000, 12345);

            Text = "Risk Forecast — " + (scope?.CleanName ?? projectIdentifier ?? snapshot?.Name ?? "Project");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = EvtarelDesignTokens.GreyElevated;
            Font = new Font("Segoe UI", 9.5F);
            ClientSize = new Size(620, 420);
            WinFormsDpiHelper.ConfigureDpiContainer(this);

            string Fmt(DateTime d) => d.ToString("dd MMM yyyy");
            var summary = new Label
            {
                Location = new Point(16, 14),
                Size = new Size(588, 96),
                Text = _forecast.TaskCount == 0
                    ? "No unfinished tasks with dates to forecast."
                    : string.Format("{0} runs over {1} unfinished tasks from the status date {2}.\n" +
                                    "P50 finish: {3}    P80: {4}    P90: {5}\n" +
                                    "Planned finish: {6}    Chance to finish on time: {7:0}%",
                        _forecast.Iterations, _forecast.TaskCount, Fmt(_forecast.StatusDate), Fmt(_forecast.P50), Fmt(_forecast.P80), Fmt(_forecast.P90),
                        _forecast.PlannedFinish.HasValue ? Fmt(_forecast.PlannedFinish.Value) : "—", _forecast.OnTimeProbability * 100)
            };
            var histogram = new Panel { Location = new Point(16, 118), Size = new Size(588, 240), BackColor = Color.White };
            histogram.Paint += (s, e) => DrawHistogram(e.Graphics, histogram.ClientRectangle);
            var close = new PillButton { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(508, 374), Size = new Size(96, 32) };
            Controls.Add(summary);
            Controls.Add(histogram);
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }

        /// <summary>The forecast itself (deterministic for a given seed).</summary>
        public static MonteCarloForecastResult RunForecast(ProjectSnapshot snapshot, WorkPackageScope scope, DateTime statusDate, DateTime? plannedFinish, int iterations, int seed)
        {
            var forecast = new MonteCarloForecastResult { StatusDate = statusDate.Date, PlannedFinish = plannedFinish, Iterations = Math.Max(1, iterations) };
            HashSet<int> members = scope?.DescendantTaskIds != null && scope.DescendantTaskIds.Count > 0 && scope.SummaryTaskId != 0
                ? new HashSet<int>(scope.DescendantTaskIds) : null;
            double minutesPerDay = snapshot?.Calendar?.MinutesPerDay > 0 ? snapshot.Calendar.MinutesPerDay : 480.0;
            // Remaining working days per unfinished task, and the earliest day it can continue.
            var remaining = new List<Tuple<DateTime, double>>();
            foreach (var t in snapshot?.Tasks ?? new List<TaskData>())
            {
                if (t == null || t.IsSummary || !t.IsActive || t.PercentComplete >= 100 || !t.Start.HasValue || !t.Finish.HasValue) continue;
                if (members != null && !members.Contains(t.Id)) continue;
                double durationDays = Math.Max(0, t.DurationMinutes / minutesPerDay);
                double left = durationDays * (1 - t.PercentComplete / 100.0);
                DateTime from = t.Start.Value.Date > statusDate.Date ? t.Start.Value.Date : statusDate.Date;
                remaining.Add(Tuple.Create(from, left));
            }
            forecast.TaskCount = remaining.Count;
            if (remaining.Count == 0)
            {
                forecast.P50 = forecast.P80 = forecast.P90 = plannedFinish ?? statusDate.Date;
                forecast.OnTimeProbability = 1;
                return forecast;
            }

            var random = new Random(seed);
            for (int i = 0; i < forecast.Iterations; i++)
            {
                DateTime latest = statusDate.Date;
                foreach (var task in remaining)
                {
                    double factor = Triangular(random, 0.85, 1.0, 1.6);
                    DateTime finish = AddWorkingDays(task.Item1, task.Item2 * factor);
                    if (finish > latest) latest = finish;
                }
                forecast.Finishes.Add(latest);
            }
            forecast.Finishes.Sort();
            forecast.P50 = Percentile(forecast.Finishes, 0.50);
            forecast.P80 = Percentile(forecast.Finishes, 0.80);
            forecast.P90 = Percentile(forecast.Finishes, 0.90);
            forecast.OnTimeProbability = plannedFinish.HasValue
                ? forecast.Finishes.Count(f => f.Date <= plannedFinish.Value.Date) / (double)forecast.Finishes.Count
                : 0;
            return forecast;
        }

        private static double Triangular(Random random, double min, double mode, double max)
        {
            double u = random.NextDouble();
            double c = (mode - min) / (max - min);
            return u < c ? min + Math.Sqrt(u * (max - min) * (mode - min)) : max - Math.Sqrt((1 - u) * (max - min) * (max - mode));
        }

        /// <summary>Adds working days (Monday to Friday), rounding part days up.</summary>
        private static DateTime AddWorkingDays(DateTime from, double days)
        {
            int whole = (int)Math.Ceiling(Math.Max(0, days));
            DateTime date = from.Date;
            while (whole > 0)
            {
                date = date.AddDays(1);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday) whole--;
            }
            return date;
        }

        private static DateTime Percentile(List<DateTime> sorted, double p)
        {
            int index = (int)Math.Ceiling(p * sorted.Count) - 1;
            return sorted[Math.Max(0, Math.Min(sorted.Count - 1, index))];
        }

        private void DrawHistogram(Graphics g, Rectangle bounds)
        {
            if (_forecast.Finishes.Count == 0) return;
            WinFormsDpiHelper.ConfigureHighQualityGraphics(g);
            DateTime first = _forecast.Finishes.First(), last = _forecast.Finishes.Last();
            int bins = Math.Max(1, Math.Min(30, (int)(last - first).TotalDays + 1));
            var counts = new int[bins];
            double span = Math.Max(1, (last - first).TotalDays + 1);
            foreach (var f in _forecast.Finishes) counts[Math.Min(bins - 1, (int)((f - first).TotalDays / span * bins))]++;
            int max = counts.Max();
            float width = (bounds.Width - 20f) / bins;
            using (var brush = new SolidBrush(EvtarelDesignTokens.BluePrimary))
            {
                for (int i = 0; i < bins; i++)
                {
                    float h = (bounds.Height - 40f) * counts[i] / Math.Max(1, max);
                    g.FillRectangle(brush, 10 + i * width, bounds.Height - 25 - h, Math.Max(1, width - 2), h);
                }
            }
            using (var font = new Font("Segoe UI", 8F))
            {
                g.DrawString(first.ToString("dd MMM yy"), font, Brushes.Gray, 10, bounds.Height - 20);
                var lastText = last.ToString("dd MMM yy");
                g.DrawString(lastText, font, Brushes.Gray, bounds.Width - 10 - g.MeasureString(lastText, font).Width, bounds.Height - 20);
            }
        }
    }
}
