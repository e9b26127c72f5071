/*
 * Declares an immutable record of six strings that compares by value.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Platform.Windows;

public sealed record RegistryAuditItem(string RuleId, string Title, string Key, string Value, string Detail, string Guidance);
