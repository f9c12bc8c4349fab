/*
 * The AI site-photo progress review that MainWindow opens from the media viewer's scan action. It
 * sends the photo (resized for the scan) with the project's leaf tasks to the photo-scan endpoint,
 * lists each task match as a PhotoScanMatchReviewItem the user can tick and correct, then saves the
 * ticked rows with a thumbnail of the photo and the AI summary as progress evidence. The dialog
 * result is true only after a successful save; SaveResult and SavedTaskUpdateCount tell the caller
 * what was saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class PhotoScanResultWindow : Window
{
    private readonly DiscussApiClient _api;
    private readonly string _scheduleFile;
    private readonly string _photoName;
    private readonly string _mimeType;
    private readonly byte[] _photoBytes;
    private readonly IReadOnlyList<ScheduleTaskOption> _leafTasks;
    private readonly string _dataDateYmd;
    private string _photoSummary = string.Empty;
    private bool _isBusy;

    public ObservableCollection<PhotoScanMatchReviewItem> Matches { get; } = new();

    /// <summary>Result of the save; null until a save was attempted.</summary>
    public PhotoScanSaveResult? SaveResult { get; private set; }

    /// <summary>How many task updates the successful save sent.</summary>
    public int SavedTaskUpdateCount { get; private set; }

    public PhotoScanResultWindow(Window owner, DiscussApiClient api, string scheduleFile, string photoName, string mimeType,
        byte[] photoBytes, IReadOnlyList<ScheduleTaskOption> leafTasks, string dataDateYmd, bool scanOnOpen)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _scheduleFile = scheduleFile ?? string.Empty;
        _photoName = photoName ?? string.Empty;
        _mimeType = mimeType ?? string.Empty;
        _photoBytes = photoBytes ?? Array.Empty<byte>();
        _leafTasks = leafTasks ?? Array.Empty<ScheduleTaskOption>();
        _dataDateYmd = dataDateYmd ?? string.Empty;
        InitializeComponent();
        Owner = owner;
        LstPhotoScanMatches.ItemsSource = Matches;
        TxtPhotoScanPhotoName.Text = _photoName;
        if (scanOnOpen)
            Loaded += async (_, _) => await RunScanAsync();
    }

    private void SetBusy(bool busy, string status)
    {
        _isBusy = busy;
        PrgPhotoScan.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        TxtPhotoScanStatus.Text = status;
        BtnRescanPhoto.IsEnabled = !busy;
        BtnSavePhotoScan.IsEnabled = !busy && Matches.Any(m => m.IsSelected);
    }

    private async Task RunScanAsync()
    {
        if (_isBusy) return;
        Matches.Clear();
        SetBusy(true, "Scanning the site photo against " + _leafTasks.Count + " schedule task(s)...");
        try
        {
            var (data, mime) = await Task.Run(() => DiscussApiClient.PrepareImagePayloadForScan(_photoBytes, _mimeType));
            var attachment = new PhotoScanAttachmentInput { Name = _photoName, MimeType = mime, Base64Data = Convert.ToBase64String(data) };
            var result = await _api.ScanSitePhotoProgressAsync(_scheduleFile, new[] { attachment }, _leafTasks, _dataDateYmd);
            if (!result.Success)
            {
                SetBusy(false, result.ErrorMessage);
                return;
            }
            _photoSummary = result.PhotoSummary ?? string.Empty;
            TxtPhotoScanSummary.Text = _photoSummary;
            foreach (var dto in result.Matches)
            {
                var leaf = _leafTasks.FirstOrDefault(t => string.Equals(t.Id, dto.TaskId, StringComparison.OrdinalIgnoreCase));
                var row = PhotoScanMatchReviewItem.FromDto(dto, leaf);
                row.PropertyChanged += (_, _) => BtnSavePhotoScan.IsEnabled = !_isBusy && Matches.Any(m => m.IsSelected);
                Matches.Add(row);
            }
            SetBusy(false, Matches.Count == 0 ? "No schedule task matched this photo." : $"{Matches.Count} task match(es). Tick the updates to save.");
        }
        catch (Exception ex)
        {
            SetBusy(false, "AI site-photo scan failed: " + ex.Message);
        }
    }

    private async void BtnRescanPhoto_Click(object sender, RoutedEventArgs e) => await RunScanAsync();

    private async void BtnSavePhotoScan_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        var selected = Matches.Where(m => m.IsSelected).ToList();
        if (selected.Any(m => !m.HasValidProgressInput))
        {
            TxtPhotoScanStatus.Text = "Enter a progress between 0 and 100 for every ticked task.";
            return;
        }
        var updates = selected.Select(m => m.ToSaveUpdate()).ToList();
        SetBusy(true, "Saving photo evidence...");
        try
        {
            var thumb = await Task.Run(() => DiscussApiClient.CreateJpegThumbnailDataUrl(_photoBytes));
            SaveResult = await _api.SavePhotoScanEvidenceAsync(_scheduleFile, thumb, updates, _photoSummary, _dataDateYmd);
            if (!SaveResult.Success)
            {
                SetBusy(false, SaveResult.ErrorMessage);
                return;
            }
            SavedTaskUpdateCount = updates.Count;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            SetBusy(false, "Failed to save photo evidence: " + ex.Message);
        }
    }
}
