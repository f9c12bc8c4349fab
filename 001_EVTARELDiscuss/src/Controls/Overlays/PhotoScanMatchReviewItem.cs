/*
 * Holds one photo-to-task match as a bindable row whose proposed progress can be edited either as
 * a number or as typed text. FromDto builds the row, resolving the current percentage from the
 * matched schedule leaf when one is given, and selects it only when the change is real and not a
 * regression. Both proposed-progress setters keep the integer and text backing fields in step and
 * raise change notifications for every delta-derived property. ToSaveUpdate then copies the
 * current and last valid proposed values into the save record.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Review-grid row for a photo→task AI match.</summary>
public sealed class PhotoScanMatchReviewItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts from FromDto's rule: selected only when the proposal differs from current and is not
    /// flagged as a regression.
    /// </summary>
    private bool _isSelected;
    /// <summary>
    /// The last valid proposed value, always within 0–100; it is what deltas and ToSaveUpdate use,
    /// even while the typed text is invalid.
    /// </summary>
    private int _proposedProgressPct;
    private string _proposedProgressText = "0";
    private bool _hasValidProgressInput = true;

    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public int CurrentProgressPct { get; init; }
    public string ConfidenceLevel { get; init; } = "MEDIUM";
    public string VisualReason { get; init; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public int ProposedProgressPct
    {
        get => _proposedProgressPct;
        set
        {
            // Out-of-range numbers are clamped rather than rejected, e.g. 150 becomes 100 and -5
            // becomes 0, so the input is always valid afterwards.
            int clamped = Math.Clamp(value, 0, 100);
            bool changed = _proposedProgressPct != clamped;
            _proposedProgressPct = clamped;
            HasValidProgressInput = true;

            // Rewrites the text to the canonical value, so a bad typed string such as "abc" is
            // replaced by "40" when 40 is set.
            string normalized = clamped.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(_proposedProgressText, normalized, StringComparison.Ordinal))
            {
                _proposedProgressText = normalized;
                OnPropertyChanged(nameof(ProposedProgressText));
            }

            // Compared before assignment, so derived-property events fire only when the clamped
            // number actually moves.
            if (changed)
            {
                OnPropertyChanged();
                NotifyComputedDeltaProperties();
            }
        }
    }

    public bool HasValidProgressInput
    {
        get => _hasValidProgressInput;
        private set
        {
            if (_hasValidProgressInput != value)
            {
                _hasValidProgressInput = value;
                OnPropertyChanged();
            }
        }
    }

    public string ProposedProgressText
    {
        get => _proposedProgressText;
        set
        {
            // Null becomes empty, which then fails parsing and marks the input invalid.
            string trimmed = (value ?? string.Empty).Trim();
            if (!string.Equals(_proposedProgressText, trimmed, StringComparison.Ordinal))
            {
                _proposedProgressText = trimmed;
                OnPropertyChanged();
            }

            // Unlike the numeric setter, out-of-range text is not clamped: "101" or "-3" is marked
            // invalid and the stored number stays as it was.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                && parsed >= 0
                && parsed <= 100)
            {
                HasValidProgressInput = true;
                if (_proposedProgressPct != parsed)
                {
                    _proposedProgressPct = parsed;
                    OnPropertyChanged(nameof(ProposedProgressPct));
                    NotifyComputedDeltaProperties();
                }
            }
            else
            {
                HasValidProgressInput = false;
            }
        }
    }

    /// <summary>
    /// Negative when the proposal is lower, e.g. current 60 and proposed 45 give -15.
    /// </summary>
    public int DeltaPct => _proposedProgressPct - CurrentProgressPct;

    public bool IsDownwardRegression =>
        DiscussApiClient.IsPhotoScanDownwardRegression(CurrentProgressPct, _proposedProgressPct);

    public string DeltaTone
    {
        get
        {
            // Checked before the sign, so only a drop the API client flags gets the regression
            // tone; any other non-positive delta is "Neutral".
            if (IsDownwardRegression)
            {
                return "Regression";
            }

            return DeltaPct > 0 ? "Positive" : "Neutral";
        }
    }

    public string DeltaText
    {
        get
        {
            if (IsDownwardRegression)
            {
                // Shows the signed delta as is, e.g. a flagged 60 → 45 reads "⚠ -15%".
                return $"⚠ {DeltaPct}%";
            }

            // A zero or unflagged negative delta is displayed as "0%".
            return DeltaPct <= 0 ? "0%" : $"+{DeltaPct}%";
        }
    }

    public string ConfidenceLabel => ConfidenceLevel + " CONFIDENCE";

    public string TaskBadgeText => string.IsNullOrWhiteSpace(Wbs)
        ? "Task ID " + TaskId
        : "WBS " + Wbs + " · ID " + TaskId;

    public string CurrentPctLabel => $"Current: {CurrentProgressPct}%";

    public string VisualReasonDisplay =>
        string.IsNullOrWhiteSpace(VisualReason) ? "Visual evidence identified in site photo." : VisualReason;

    public Visibility RegressionWarningVisibility =>
        IsDownwardRegression ? Visibility.Visible : Visibility.Collapsed;

    public string RegressionWarningText => IsDownwardRegression
        ? $"Downward progress regression ({CurrentProgressPct}% → {_proposedProgressPct}%). Unchecked by default — verify before saving."
        : string.Empty;

    /// <summary>
    /// Authoritative stored progress for delta: prefer matched leaf from Discuss-loaded schedule, else LLM echo.
    /// </summary>
    public static int ResolveAuthoritativeCurrentPct(PhotoScanMatchDto dto, ScheduleTaskOption? matchedLeaf)
    {
        // NaN and infinite progress cannot be rounded into a percentage, so they fall back to the
        // DTO's echoed value.
        if (matchedLeaf != null && !double.IsNaN(matchedLeaf.Progress) && !double.IsInfinity(matchedLeaf.Progress))
        {
            // Values above 1 are read as percentages and values up to 1 as fractions, e.g. 0.456
            // becomes 45.6 and 72 stays 72; exactly 1 reads as 100%.
            double pct = matchedLeaf.Progress > 1d
                ? Math.Clamp(matchedLeaf.Progress, 0d, 100d)
                : Math.Clamp(matchedLeaf.Progress * 100d, 0d, 100d);
            // Midpoints round up, e.g. a fraction of 0.125 gives 12.5, which becomes 13.
            return Math.Clamp((int)Math.Round(pct, MidpointRounding.AwayFromZero), 0, 100);
        }

        // A null DTO yields 0 here, since this public method does not throw.
        return Math.Clamp(dto?.CurrentProgressPct ?? 0, 0, 100);
    }

    public static PhotoScanMatchReviewItem FromDto(
        PhotoScanMatchDto dto,
        ScheduleTaskOption? matchedLeaf)
    {
        if (dto == null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        // The leaf supplies both the WBS and the authoritative current value; without a leaf the
        // WBS is null and the badge falls back to the task ID.
        int authoritativeCurrent = ResolveAuthoritativeCurrentPct(dto, matchedLeaf);
        return FromDto(dto, matchedLeaf?.Wbs, authoritativeCurrent);
    }

    public static PhotoScanMatchReviewItem FromDto(
        PhotoScanMatchDto dto,
        string? wbs = null,
        int? authoritativeCurrentProgressPct = null)
    {
        if (dto == null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        // An authoritative value overrides the DTO's current progress; both sources are clamped to
        // 0–100.
        int current = Math.Clamp(authoritativeCurrentProgressPct ?? dto.CurrentProgressPct, 0, 100);
        int proposed = Math.Clamp(dto.EstimatedProgressPct, 0, 100);
        bool regression = DiscussApiClient.IsPhotoScanDownwardRegression(current, proposed);

        // Case and whitespace are ignored, and null or any unrecognised value becomes "MEDIUM".
        string confidence = (dto.Confidence ?? "medium").Trim().ToUpperInvariant();
        if (confidence != "HIGH" && confidence != "LOW")
        {
            confidence = "MEDIUM";
        }

        // Private fields are set directly, so construction raises no change events and leaves the
        // input marked valid.
        var item = new PhotoScanMatchReviewItem
        {
            TaskId = (dto.TaskId ?? string.Empty).Trim(),
            TaskName = string.IsNullOrWhiteSpace(dto.TaskName) ? "Task " + dto.TaskId : dto.TaskName.Trim(),
            Wbs = (wbs ?? string.Empty).Trim(),
            CurrentProgressPct = current,
            ConfidenceLevel = confidence,
            VisualReason = (dto.VisualReason ?? string.Empty).Trim(),
            _proposedProgressPct = proposed,
            _proposedProgressText = proposed.ToString(CultureInfo.InvariantCulture),
            _isSelected = !regression && proposed != current
        };

        return item;
    }

    /// <summary>
    /// Saves the number, not the typed text, and the raw visual reason rather than the display
    /// fallback.
    /// </summary>
    public PhotoScanSaveTaskUpdate ToSaveUpdate()
    {
        return new PhotoScanSaveTaskUpdate
        {
            TaskId = TaskId,
            TaskName = TaskName,
            OldPct = CurrentProgressPct,
            NewPct = ProposedProgressPct,
            AiReason = VisualReason
        };
    }

    /// <summary>
    /// Lists every property derived from the proposed value; a new derived property needs an entry
    /// here, or bound views keep showing stale values.
    /// </summary>
    private void NotifyComputedDeltaProperties()
    {
        OnPropertyChanged(nameof(DeltaPct));
        OnPropertyChanged(nameof(IsDownwardRegression));
        OnPropertyChanged(nameof(DeltaTone));
        OnPropertyChanged(nameof(DeltaText));
        OnPropertyChanged(nameof(RegressionWarningVisibility));
        OnPropertyChanged(nameof(RegressionWarningText));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
