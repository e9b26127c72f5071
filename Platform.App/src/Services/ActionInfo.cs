/*
 * Immutable action record holding an id, a label and a description.
 */
namespace Platform.App.Services;
public sealed record ActionInfo(string Id, string Label, string Description);
