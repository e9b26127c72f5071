/*
 * Presents one quarantine record as a row: age and removal eligibility are recomputed from the
 * current clock on every read, and SizeText starts as a placeholder that notifies bindings when
 * replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Windows;

namespace Platform.App.ViewModels;

// MVVM: one quarantined item in the quarantine table, with its age; the size text is filled in later.
public sealed partial class QuarantineRow : ObservableObject
{
    public const int QuarantineRetentionDays = 30;
    private Platform.Windows.QuarantineRecord _record;

    [ObservableProperty]
    private string _sizeText;

    public QuarantineRow(Platform.Windows.QuarantineRecord rec)
    {
        _record = rec;
        _sizeText = "measuring…";
    }

    public Platform.Windows.QuarantineRecord Record => _record;
    public string OriginalPath => this._record.OriginalPath;
    public string App => this._record.App;
    public DateTimeOffset At => this._record.At;
    /// <summary>
    /// Whole days since the record's time, truncated and clamped at zero so a future timestamp
    /// reads 0; for example, 30.9 days gives 30.
    /// </summary>
    public int AgeDays => (int)Math.Max(0d, (DateTimeOffset.Now - _record.At).TotalDays);
    public bool OldEnoughToRemove => this.AgeDays >= QuarantineRetentionDays;
    public string AgeText
        => AgeDays == 0 ? "today" : $"{AgeDays} day(s) ago";
}
