/*
 * Positional record holding one scan run's columns, nullable where the table allows, plus a count
 * of findings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Platform.Core;

namespace Platform.Data;

public sealed record ScanSummary(string Id, string Kind, DateTimeOffset Started, DateTimeOffset? Finished, string Status, string Overall, int? Ran, int? Applicable, int FindingCount, string OsBuild, bool Elevated);
