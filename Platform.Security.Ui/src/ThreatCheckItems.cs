using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.Core.Diagnostics;

namespace Platform.Security.Ui;

/// <summary>
/// A finding rendered as a card: the diagnostics <see cref="Finding"/> carries
/// the explanation and evidence, and <see cref="Actions"/> are the buttons
/// under it.
/// </summary>
public sealed class ThreatFindingItem
{
    public ThreatFindingItem(Finding finding, IReadOnlyList<ThreatActionButton> actions)
    {
        Finding = finding;
        Actions = actions;
    }

    public Finding Finding { get; }

    public Severity Severity => Finding.Severity;

    public string Title => Finding.Title;

    public string Explanation => Finding.Explanation;

    public string Meta => $"{Finding.Area} · {Finding.Certainty} · {Finding.RuleId}";

    /// <summary>Plain-words certainty for the card header.</summary>
    public string CertaintyText => Finding.Certainty switch
    {
        Certainty.Confirmed => "Confirmed: observed directly",
        Certainty.Likely => "Likely: strong evidence, not conclusive",
        _ => "Hypothesis: weak evidence",
    };

    public IReadOnlyList<Evidence> Evidence => Finding.Evidence;

    public IReadOnlyList<ThreatActionButton> Actions { get; }
}

/// <summary>One active threat shown on the Threats page.</summary>
public sealed record DetectionRow(
    string Threat,
    string Severity,
    string Status,
    string When,
    string Resource,
    bool Active);

/// <summary>One quarantined item shown on the Quarantine page.</summary>
public sealed record QuarantineRow(string Threat, string File, string When);

/// <summary>
/// A threat-check fix rendered as a card. Apply is enabled only while changes
/// are enabled, the item needs no elevation and no other fix is running;
/// Open is enabled whenever the candidate has an open action.
/// </summary>
public sealed class FixItem
{
    private readonly ThreatCheckViewModel _vm;

    public FixItem(ThreatCheckViewModel vm, FixCandidate candidate)
    {
        _vm = vm;
        Candidate = candidate;
        ApplyCommand = new AsyncRelayCommand(
            () => vm.ApplyFixAsync(candidate),
            () => CanApply);
        // The null-forgiving access is covered by the CanExecute predicate, which disables Open
        // when the candidate has no open action.
        OpenCommand = new RelayCommand(
            () => vm.RunAction(candidate.OpenAction!),
            () => candidate.OpenAction is not null);
    }

    public FixCandidate Candidate { get; }

    public string Title => Candidate.Title;

    public string Preview => Candidate.Preview;

    public bool NeedsAdministrator => Candidate.NeedsAdministrator;

    public string? AdminText => Candidate.AdminReason is null
        ? null
        : "Needs administrator: " + Candidate.AdminReason;

    /// <summary>
    /// Null when there is no open action or the id is missing from SecurityActions.All, so a label
    /// is shown only for a known action.
    /// </summary>
    public string? OpenLabel => Candidate.OpenAction is not null
        && SecurityActions.All.TryGetValue(Candidate.OpenAction, out var a)
            ? a.Label
            : null;

    /// <summary>
    /// StatusText is null while changes are enabled, so the view shows the pending note only when
    /// Apply is disabled for that reason.
    /// </summary>
    public string? StatusText => _vm.ChangesEnabled ? null : "VM-verify pending";

    public string ButtonText => "Apply fix";

    /// <summary>Changes enabled, item applicable, nothing else running.</summary>
    public bool CanApply => _vm.ChangesEnabled && !Candidate.NeedsAdministrator && !_vm.IsFixing;

    public IAsyncRelayCommand ApplyCommand { get; }

    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// CanApply reads live view-model state that the command cannot observe, so the owner must call
    /// Refresh whenever ChangesEnabled or IsFixing changes or the button keeps a stale enabled
    /// state.
    /// </summary>
    public void Refresh() => ApplyCommand.NotifyCanExecuteChanged();
}

/// <summary>One journal entry shown in the threat check's Undo section.</summary>
public sealed class UndoItem
{
    private readonly ThreatCheckViewModel _vm;

    public UndoItem(ThreatCheckViewModel vm, UndoRecord record)
    {
        _vm = vm;
        Record = record;
        UndoCommand = new AsyncRelayCommand(() => vm.UndoFixAsync(record), () => CanUndo);
    }

    public UndoRecord Record { get; }

    public string Title => Record.Title;

    public string When => Record.At.LocalDateTime.ToString("g");

    /// <summary>
    /// An undone entry always reads "Undone."; otherwise a manual-undo note, when present, replaces
    /// the default text.
    /// </summary>
    public string Note => Record.Undone ? "Undone." : Record.ManualUndo ?? "Undo puts the previous setting back.";

    public bool CanUndo => _vm.ChangesEnabled && Record.CanUndo && !_vm.IsFixing;

    /// <summary>
    /// Shown only for entries that could be undone, so records that cannot be undone carry no
    /// pending note.
    /// </summary>
    public string? StatusText => !_vm.ChangesEnabled && Record.CanUndo ? "VM-verify pending" : null;

    public IAsyncRelayCommand UndoCommand { get; }

    /// <summary>
    /// Same rule as FixItem.Refresh: call it after ChangesEnabled, IsFixing or the record's CanUndo
    /// changes, otherwise the Undo button is not re-evaluated.
    /// </summary>
    public void Refresh() => UndoCommand.NotifyCanExecuteChanged();
}
