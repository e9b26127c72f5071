using CommunityToolkit.Mvvm.ComponentModel;
using Platform.Broker.Contracts;
using Platform.Core.Repair;

namespace Platform.App.ViewModels;

/// One integrity-check card: what is checked, the last result, and the repair
/// operation when one exists, each with its risk from the broker catalog.
public sealed partial class IntegrityCheck(
	BrokerOperation check, BrokerOperation? repair, string title, string explanation, string? volume = null)
	: ObservableObject
{
	/// <summary>
	/// Initial display status until a check runs; the generated State property raises change
	/// notifications for the bound view.
	/// </summary>
	[ObservableProperty] private string _state = "Not checked";
	[ObservableProperty] private string? _summary;
	[ObservableProperty] private string? _evidence;
	/// <summary>
	/// Stays null until a check result is stored.
	/// </summary>
	[ObservableProperty] private IntegrityResult? _last;
	[ObservableProperty] private bool _busy;

	public BrokerOperation Check { get; } = check;
	public BrokerOperation? Repair { get; } = repair;
	public string Title { get; } = title;
	public string Explanation { get; } = explanation;
	public string? Volume { get; } = volume;
	public string CheckRisk => BrokerCatalog.All[Check].Risk;
	/// <summary>
	/// Null when the card has no repair; otherwise looked up in the broker catalog on each read,
	/// like CheckRisk.
	/// </summary>
	public string? RepairRisk => Repair is { } r ? BrokerCatalog.All[r].Risk : null;
}
