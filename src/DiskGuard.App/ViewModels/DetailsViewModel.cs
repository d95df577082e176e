/*
 * Backs the drive-details screen for whichever DriveViewModel is assigned to Drive. It wraps that
 * drive's SMART rows in a filterable collection view, prepares a JSON preview and an optional AI
 * explanation, and writes a PDF certificate through CertificateService. Display options are not
 * stored here: each property reads and writes SettingsStore, and the Changed handler re-raises
 * their notifications and refreshes the rows. A toggle therefore flows setter, then Update, then
 * Changed, then RefreshRows. Assigning a new Drive rebuilds the view, clears AI results and
 * cancels a running request.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DiskGuard.App.ViewModels;

public sealed partial class DetailsViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly CertificateService _certificates;
    private readonly ILogger<DetailsViewModel> _logger;
    private readonly AiExplanationService _ai;
    private CancellationTokenSource? _aiCts;

    public DetailsViewModel(
        SettingsStore settings,
        CertificateService certificates,
        AiExplanationService ai,
        ILogger<DetailsViewModel> logger)
    {
        _settings = settings;
        _certificates = certificates;
        _ai = ai;
        _logger = logger;

        // Every settings-backed property is re-announced on any settings change, since the handler
        // does not look at which value changed.
        _settings.Changed += (_, s) =>
        {
            OnPropertyChanged(nameof(RawFormatHex));
            OnPropertyChanged(nameof(RawFormatDecimal));
            OnPropertyChanged(nameof(RawFormatDecoded));
            OnPropertyChanged(nameof(OnlyConspicuous));
            OnPropertyChanged(nameof(MaskSerialNumbers));
            OnPropertyChanged(nameof(AiEnabled));
            RefreshRows();
        };
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExplainCommand))] public partial DriveViewModel? Drive { get; set; }
    [ObservableProperty] public partial ICollectionView? RowsView { get; private set; }

    public bool HasDrive => Drive is not null;

    /// <summary>
    /// Runs after Drive is set; cancelling here signals the token of any explanation still in
    /// flight.
    /// </summary>
    partial void OnDriveChanged(DriveViewModel? value)
    {
        RowsView = CreateView(value);
        OnPropertyChanged(nameof(HasDrive));
        _aiCts?.Cancel();
        AiAnswer = null;
        AiError = null;
        // Indented JSON of BuildPayloadData for the new drive, or null when Drive was cleared.
        AiPayload = value is { } d
            ? AiExplanationService.BuildPayloadData(d).ToJsonString(
                new JsonSerializerOptions { WriteIndented = true })
            : null;
    }

    private ICollectionView? CreateView(DriveViewModel? drive)
    {
        if (drive is null)
        {
            return null;
        }

        var view = new ListCollectionView(drive.Rows);
        // The lambda reads OnlyConspicuous at each evaluation, so a setting change only needs
        // Refresh, not a new view. When the option is off every row passes; when on, only
        // SmartRowViewModel items with IsConspicuous true remain.
        view.Filter = o => !OnlyConspicuous || (o is SmartRowViewModel { IsConspicuous: true });
        return view;
    }

    public void RefreshRows()
    {
        try
        {
            RowsView?.Refresh();
        }
        catch (Exception e) when (e is NullReferenceException or InvalidOperationException)
        {
            // The table view can transiently hold a stale binding after changing disks; rebuilding
            // it is the safe fallback.
            _logger.LogWarning(e, "SMART table view rebuilt after a failed refresh");
            // Rebuilt from the current Drive; setting RowsView raises its change so the table
            // rebinds.
            RowsView = CreateView(Drive);
        }
    }

    // --- AI explanation (optional) ---

    public bool AiEnabled => _settings.Current.AiEnabled;

    [ObservableProperty] public partial string? AiPayload { get; private set; }
    [ObservableProperty] public partial string? AiAnswer { get; private set; }
    [ObservableProperty] public partial string? AiError { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExplainCommand))]
    public partial bool AiBusy { get; private set; }

    /// <summary>
    /// Re-queried whenever AiBusy or Drive changes, through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanExplain() => !AiBusy && Drive is not null;

    [RelayCommand(CanExecute = nameof(CanExplain))]
    private async Task ExplainAsync()
    {
        // Captured before the await so the comparison afterwards can detect that Drive was
        // replaced meanwhile.
        var drive = Drive;
        // Stored in the field so OnDriveChanged can cancel this request.
        _aiCts = new CancellationTokenSource();
        AiBusy = true;
        AiAnswer = null;
        AiError = null;
        try
        {
            // Drive is non-null here because CanExplain requires it; a non-null error is wrapped
            // in the localized Ai_Failed text.
            var (answer, error) = await _ai.ExplainAsync(drive!, _aiCts.Token);
            // Ignore the result if the drive changed while we were waiting.
            if (drive == Drive)
            {
                AiAnswer = answer;
                AiError = error is null
                    ? null
                    : LocalizationManager.Instance.Format("Ai_Failed", error);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on success, error and cancellation alike, re-enabling the command.
            AiBusy = false;
        }
    }

    // --- display settings ---

    public bool RawFormatHex
    {
        get => _settings.Current.RawValueFormat == RawValueFormat.Hex;
        // False writes are ignored, so only the option being selected stores a format. Choosing
        // Decimal sets Hex false, which does nothing, and Decimal true, which stores Decimal.
        // Changed then refreshes all three getters.
        set { if (value) SetRawFormat(RawValueFormat.Hex); }
    }

    public bool RawFormatDecimal
    {
        get => _settings.Current.RawValueFormat == RawValueFormat.Decimal;
        set { if (value) SetRawFormat(RawValueFormat.Decimal); }
    }

    public bool RawFormatDecoded
    {
        get => _settings.Current.RawValueFormat == RawValueFormat.Decoded;
        set { if (value) SetRawFormat(RawValueFormat.Decoded); }
    }

    public bool OnlyConspicuous
    {
        get => _settings.Current.OnlyConspicuousAttributes;
        // The record copy changes one flag; the new value reaches the view through the Changed
        // handler.
        set => _settings.Update(s => s with { OnlyConspicuousAttributes = value });
    }

    public bool MaskSerialNumbers
    {
        get => _settings.Current.MaskSerialNumbers;
        set => _settings.Update(s => s with { MaskSerialNumbers = value });
    }

    // --- certificate ---

    [RelayCommand]
    private void CreateCertificate()
    {
        if (Drive is not { } d)
        {
            return;
        }

        var loc = LocalizationManager.Instance;
        // Each invalid file-name character or space becomes an underscore, so "WD Blue/1TB"
        // becomes "WD_Blue_1TB" in a name of the form prefix-model-yyyyMMdd.pdf.
        var safeModel = string.Concat(d.Model.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch));
        var dlg = new SaveFileDialog
        {
            FileName = $"{loc["Cert_FilePrefix"]}-{safeModel}-{DateTime.Now:yyyyMMdd}.pdf",
            Filter = loc["Cert_PdfFilter"] + " (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // ShowDialog returns bool?, so both cancel and null end here without writing.
        if (dlg.ShowDialog(Application.Current?.MainWindow) is not true)
        {
            return;
        }

        try
        {
            // The file is opened only after a successful write. Only I/O, access and
            // invalid-operation errors are shown to the user, and any other exception propagates.
            _certificates.Create(d, dlg.FileName);
            _logger.LogInformation("Certificate written for {Model}", d.Model);
            AppInfo.OpenFile(dlg.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(e, "Certificate could not be created");
            MessageBox.Show(
                loc.Format("Cert_Failed", e.Message),
                loc["App_Title"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shared by the three radio-style raw-format setters.
    /// </summary>
    private void SetRawFormat(RawValueFormat format) =>
        _settings.Update(s => s with { RawValueFormat = format });
}
