/*
 * Immutable startup row; entry, command and location may be null.
 */
namespace Platform.App.ViewModels;
public sealed record StartupGroupRow(string Program, string? Entry, string? Command, string? Location, string State);
