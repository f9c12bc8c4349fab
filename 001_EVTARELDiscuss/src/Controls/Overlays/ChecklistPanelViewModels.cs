/*
 * Holds the view models behind the quality checklist panel: template cards grouped into rows, a
 * stream of section headers and checkpoint rows or one empty-state row, and photo tiles grouped
 * into rows. Most values are computed once in constructors from the DTOs. Only properties whose
 * setters or helper methods raise PropertyChanged refresh a bound view. A section header counts
 * the Result of its AllItems list, so its progress changes only when Recalculate runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Single stream row for filtered empty state — avoids DataTrigger on base type.</summary>
public sealed class ChecklistEmptyStateVm
{
    public string Message { get; init; } = "No checkpoints match this filter.";
}

/// <summary>Quality Templates grid card (InvPick cardVM parity).</summary>
public sealed class ChecklistTemplateCardVm : INotifyPropertyChanged
{
    private bool _isSelected;

    public InspectionTemplateDto Template { get; }

    public ChecklistTemplateCardVm(InspectionTemplateDto template, bool isSelected)
    {
        Template = template;
        _isSelected = isSelected;
    }

    /// <summary>
    /// Id, Name, Recommended and the two labels read straight through to Template and never raise
    /// PropertyChanged; only IsSelected notifies.
    /// </summary>
    public int Id => Template.Id;
    public string Name => Template.Name;
    public bool Recommended => Template.Recommended;
    /// <summary>
    /// Example: Recommended with Trade "Concrete" gives "★ Recommended · Concrete"; otherwise the
    /// label is just "Concrete".
    /// </summary>
    public string TradeLabel => Recommended ? "★ Recommended · " + Template.Trade : Template.Trade;
    public string CountsLabel => $"{Template.ItemCount} checks · {Template.HoldPointCount} Hold Points";

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>Quality Templates grid row of cards (two columns by default).</summary>
public sealed class ChecklistTemplateRowGroup
{
    public int Columns { get; init; } = 2;
    public List<ChecklistTemplateCardVm> Cards { get; init; } = new();
}

/// <summary>Stream section divider (WPF-A PRD-30 stream-sectioned).</summary>
public sealed class ChecklistSectionHeaderVm : INotifyPropertyChanged
{
    private int _passedCount;
    private int _pendingCount;
    /// <summary>
    /// The total is fixed from allItems.Count at construction. Adding or removing items later
    /// leaves ProgressText's denominator unchanged, even though Recalculate recounts the list.
    /// </summary>
    private readonly int _totalCount;
    private readonly bool _isSignedOff;
    private bool _isPassing;

    public string SectionName { get; }
    public string SectionUpper { get; }
    public List<InspectionChecklistItemDto> AllItems { get; }

    public string ProgressText => $"{_passedCount}/{_totalCount}";
    /// <summary>
    /// The button shows only while some items are unanswered and the section is not signed off;
    /// SetPassing can disable it without hiding it.
    /// </summary>
    public bool ShowPassSectionButton => _pendingCount > 0 && !_isSignedOff;
    public bool IsPassSectionEnabled => !_isSignedOff && !_isPassing;
    public string PassSectionLabel => $"✓ Pass Section ({_pendingCount})";

    public void SetPassing(bool isPassing)
    {
        if (_isPassing == isPassing) return;
        _isPassing = isPassing;
        OnPropertyChanged(nameof(IsPassSectionEnabled));
    }

    public ChecklistSectionHeaderVm(string sectionName, List<InspectionChecklistItemDto> allItems, bool isSignedOff)
    {
        SectionName = sectionName;
        SectionUpper = sectionName.ToUpperInvariant();
        AllItems = allItems;
        _totalCount = allItems.Count;
        _isSignedOff = isSignedOff;
        Recalculate();
    }

    /// <summary>
    /// Results are compared without regard to case: "pass" counts as passed, "pending" or blank
    /// counts as pending, and anything else, such as "fail" or "na", counts toward neither.
    /// Example: four items with results PASS, null, fail and pending give ProgressText "1/4" and
    /// PassSectionLabel "✓ Pass Section (2)".
    /// </summary>
    public void Recalculate()
    {
        int passed = 0;
        int pending = 0;
        foreach (var item in AllItems)
        {
            if (string.Equals(item.Result, "pass", System.StringComparison.OrdinalIgnoreCase))
                passed++;
            else if (string.Equals(item.Result, "pending", System.StringComparison.OrdinalIgnoreCase) ||
                     string.IsNullOrWhiteSpace(item.Result))
                pending++;
        }
        // Events fire only when a count changed. Both fields start at 0, so a constructor run with
        // nothing passed or pending raises nothing.
        if (passed != _passedCount || pending != _pendingCount)
        {
            _passedCount = passed;
            _pendingCount = pending;
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(ShowPassSectionButton));
            OnPropertyChanged(nameof(PassSectionLabel));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>Stream checkpoint row — stable Seq; result/note refresh in place (PRD-30 tap model).</summary>
public sealed class ChecklistCheckpointRowVm : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the trimmed lower-case result that IsPass, IsFail and IsNa compare ordinally. It
    /// starts from Item.Result but is never written back to it.
    /// </summary>
    private string _resultNorm;
    private bool _isNoteExpanded;
    /// <summary>
    /// The input fields hold the editable text as typed, while the saved fields hold trimmed
    /// values; NoteButtonText reads only the saved pair.
    /// </summary>
    private string _measuredInput;
    private string _remarkInput;
    private string _savedMeasured;
    private string _savedRemark;
    private bool _noteSavedVisible;

    public int ChecklistId { get; }
    public InspectionChecklistItemDto Item { get; }
    public ChecklistSectionHeaderVm? SectionHeader { get; }
    public int Seq { get; }
    public string DisplayTitle { get; }
    public string VpCode { get; }
    public bool IsHoldPointEffective { get; }
    public bool IsWitnessOrOtherVp => !IsHoldPointEffective;

    public string Criteria => Item.Criteria ?? "";
    public bool HasCriteria => !string.IsNullOrWhiteSpace(Item.Criteria);
    public string ToleranceMeta { get; }
    public bool HasToleranceMeta => !string.IsNullOrWhiteSpace(ToleranceMeta);
    /// <summary>
    /// The measured badge reads Item.MeasuredValue, not the input or saved fields. It therefore
    /// changes only when Item is updated and NotifyMeasuredBadgeChanged is called.
    /// </summary>
    public bool HasMeasuredValue => !string.IsNullOrWhiteSpace(Item.MeasuredValue);
    public string MeasuredBadgeText => "Measured: " + Item.MeasuredValue;

    public string? LinkedNcrCode { get; }
    public bool LinkedNcrClosed { get; }
    public bool HasLinkedNcr => !string.IsNullOrWhiteSpace(LinkedNcrCode);
    public string LinkedNcrLabel => LinkedNcrClosed ? "✓ " + LinkedNcrCode : "⚠ " + LinkedNcrCode;
    public string PhotoButtonText { get; }

    public string ResultNorm => _resultNorm;
    public bool IsPass => _resultNorm == "pass";
    public bool IsFail => _resultNorm == "fail";
    public bool IsNa => _resultNorm == "na";

    public bool IsNoteExpanded
    {
        get => _isNoteExpanded;
        set { if (_isNoteExpanded != value) { _isNoteExpanded = value; OnPropertyChanged(nameof(IsNoteExpanded)); } }
    }

    public string MeasuredInput
    {
        get => _measuredInput;
        // The comparison uses the incoming value before null becomes "", so assigning null to an
        // empty field still raises a change.
        set { if (!string.Equals(_measuredInput, value, System.StringComparison.Ordinal)) { _measuredInput = value ?? ""; OnPropertyChanged(nameof(MeasuredInput)); } }
    }

    public string RemarkInput
    {
        get => _remarkInput;
        set { if (!string.Equals(_remarkInput, value, System.StringComparison.Ordinal)) { _remarkInput = value ?? ""; OnPropertyChanged(nameof(RemarkInput)); } }
    }

    public string SavedMeasured
    {
        get => _savedMeasured;
        // Raises nothing, so a bound NoteButtonText shows a new SavedMeasured only after
        // SavedRemark is set or NotifyMeasuredBadgeChanged runs.
        set => _savedMeasured = value ?? "";
    }

    public string SavedRemark
    {
        get => _savedRemark;
        set
        {
            _savedRemark = value ?? "";
            OnPropertyChanged(nameof(NoteButtonText));
        }
    }

    public bool NoteSavedVisible
    {
        get => _noteSavedVisible;
        set { if (_noteSavedVisible != value) { _noteSavedVisible = value; OnPropertyChanged(nameof(NoteSavedVisible)); } }
    }

    public bool IsEditable { get; }
    public bool IsReadOnly => !IsEditable;
    /// <summary>
    /// These flags and sequence counters are plain properties with no change notification, and
    /// nothing in this class reads them.
    /// </summary>
    public bool IsSavingMeasured { get; set; }
    public bool IsSavingRemark { get; set; }
    public int MeasuredSaveSeq { get; set; }
    public int RemarkSaveSeq { get; set; }

    public string NoteButtonText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_savedRemark) && string.IsNullOrWhiteSpace(_savedMeasured))
                return "+ Note";
            return "Edit Note";
        }
    }

    public ChecklistCheckpointRowVm(
        int checklistId,
        InspectionChecklistItemDto item,
        ChecklistSectionHeaderVm? sectionHeader,
        int seq,
        InspectionNcrDto? linkedNcr,
        int photoCount,
        bool isExpanded,
        bool isEditable = true)
    {
        ChecklistId = checklistId;
        Item = item;
        SectionHeader = sectionHeader;
        Seq = seq;
        IsEditable = isEditable;
        DisplayTitle = $"{seq}. {item.Title}";
        // A blank VerificationPoint falls back to "H" or "W" from IsHoldPoint. Otherwise it is
        // trimmed and upper-cased, so " h " becomes "H" and marks the row as a hold point even
        // when IsHoldPoint is false.
        VpCode = string.IsNullOrWhiteSpace(item.VerificationPoint)
            ? (item.IsHoldPoint ? "H" : "W")
            : (item.VerificationPoint.Trim().ToUpperInvariant());
        IsHoldPointEffective = item.IsHoldPoint || VpCode == "H";

        // The ends are trimmed of dots and spaces so that a missing part drops its separator.
        // Tolerance "±5mm" with no StandardRef gives "±5mm", and with both missing the result is
        // "", which makes HasToleranceMeta false.
        ToleranceMeta = $"{item.Tolerance} · {item.StandardRef}".Trim('·', ' ');
        LinkedNcrCode = linkedNcr?.NcrCode;
        // An NCR counts as closed only when its Status equals "verified_closed", ignoring case.
        // With no linked NCR the code is null and HasLinkedNcr is false.
        LinkedNcrClosed = linkedNcr != null && string.Equals(linkedNcr.Status, "verified_closed", System.StringComparison.OrdinalIgnoreCase);
        // Example: 3 photos shows "3"; zero or a negative count shows "Photo".
        PhotoButtonText = photoCount > 0 ? $"{photoCount}" : "Photo";

        // A null result becomes "pending", while an empty or blank one normalizes to "", which
        // matches none of pass, fail or na.
        _resultNorm = (item.Result ?? "pending").Trim().ToLowerInvariant();
        _measuredInput = item.MeasuredValue ?? "";
        _remarkInput = item.Remarks ?? "";
        _savedMeasured = _measuredInput.Trim();
        _savedRemark = _remarkInput.Trim();
        _isNoteExpanded = isExpanded;
    }

    public void ApplyResult(string? grade)
    {
        // Uses the same normalization as the constructor and does nothing when the value is
        // unchanged. It updates only this row, leaving Item.Result and the section header's counts
        // as they are.
        var norm = (grade ?? "pending").Trim().ToLowerInvariant();
        if (string.Equals(_resultNorm, norm, System.StringComparison.Ordinal))
            return;
        _resultNorm = norm;
        OnPropertyChanged(nameof(ResultNorm));
        OnPropertyChanged(nameof(IsPass));
        OnPropertyChanged(nameof(IsFail));
        OnPropertyChanged(nameof(IsNa));
    }

    /// <summary>
    /// Needed after Item.MeasuredValue or the saved measurement changes, since neither change
    /// raises these notifications itself.
    /// </summary>
    public void NotifyMeasuredBadgeChanged()
    {
        OnPropertyChanged(nameof(HasMeasuredValue));
        OnPropertyChanged(nameof(MeasuredBadgeText));
        OnPropertyChanged(nameof(NoteButtonText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>Photo tile — checkpoint bootstrap badge bind (WPF-B thumbnail fix).</summary>
public sealed class ChecklistPhotoTileVm : INotifyPropertyChanged
{
    private BitmapSource? _thumbnailSource;
    private int _loadClaimed;

    public int ChecklistId { get; }
    public InspectionPhotoDto Photo { get; }
    public int PhotoId => Photo.Id;
    public string CaptionLine => Photo.CategoryLabel + " · " + Photo.Caption;
    public string MetaLine => Photo.CapturedAtUtc7 + " · " + Photo.UploadedBy;

    public ChecklistPhotoTileVm(int checklistId, InspectionPhotoDto photo, BitmapSource? cached)
    {
        ChecklistId = checklistId;
        Photo = photo;
        _thumbnailSource = cached;
    }

    /// <summary>First thread to claim may kick off shared fetch. Used by checkpoint bootstrap worker.</summary>
    internal bool TryClaimLoad() =>
        Interlocked.CompareExchange(ref _loadClaimed, 1, 0) == 0;

    /// <summary>
    /// Frees the claim without checking it, so the next TryClaimLoad returns true again.
    /// </summary>
    internal void ResetLoadClaim() => Interlocked.Exchange(ref _loadClaimed, 0);

    public BitmapSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            // The check uses reference equality, so assigning a different bitmap with identical
            // pixels still raises a change.
            if (!ReferenceEquals(_thumbnailSource, value))
            {
                _thumbnailSource = value;
                OnPropertyChanged(nameof(ThumbnailSource));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>Photo grid row of tiles (two columns by default).</summary>
public sealed class ChecklistPhotoRowGroup
{
    public int Columns { get; init; } = 2;
    public List<ChecklistPhotoTileVm> Tiles { get; init; } = new();
}
