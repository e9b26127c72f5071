namespace Platform.Reports;

/// <summary>The formats a report is exported in; the lower-case name is the file extension.</summary>
public enum ReportFormat { Json, Html, Pdf }
