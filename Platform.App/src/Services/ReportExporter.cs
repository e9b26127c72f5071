using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Platform.Core.Diagnostics;
using Platform.App.ViewModels;
using Platform.Reports;

namespace Platform.App.Services;

/// <summary>Writes a report to a file in the chosen format. One code path, three formats.</summary>
public static class ReportExporter
{
    /// <summary>
    /// An unlisted format writes nothing and returns without error.
    /// </summary>
    public static async Task ExportAsync(ReportDocument doc, ReportFormat format, string path)
    {
        switch (format)
        {
            case ReportFormat.Json:
                await File.WriteAllTextAsync(path, ReportGenerator.ToJson(doc));
                break;
            case ReportFormat.Html:
                await File.WriteAllTextAsync(path, ReportGenerator.ToHtml(doc));
                break;
            case ReportFormat.Pdf:
                await PrintPdfAsync(ReportGenerator.ToHtml(doc), path);
                break;
        }
    }

    /// <summary>
    /// True only when the user's machine can actually render a PDF. Checked up front so the
    /// export option can be disabled with the reason, instead of failing after a dialog.
    /// </summary>
    public static bool PdfAvailable()
    {
        try
        {
            // An empty or missing version string means no runtime, the same as the not-found
            // exception.
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// PDF is produced with WebView2's native PrintToPdfAsync in an off-screen window, vector output.
    /// It needs the Evergreen WebView2 Runtime on the machine.
    /// If it is absent we say so and point at HTML, rather than failing silently or shipping a file.
    /// </summary>
    private static async Task PrintPdfAsync(string html, string path)
    {
        // Checked again here because the runtime can be removed after the menu was built.
        if (!PdfAvailable())
            throw new InvalidOperationException(
                "PDF export needs the Microsoft Edge WebView2 Runtime, which is not installed. " +
                "Export HTML instead, or install WebView2.");

        // A real Window is needed: WebView2 will not initialise without a visible-able HWND.
        // It is parked far off-screen and never activated, so nothing appears or steals focus.
        var host = new Window
        {
            Width = 900, Height = 1200, Left = -20000, Top = -20000,
            ShowInTaskbar = false, WindowStyle = WindowStyle.None, ShowActivated = false
        };
        var web = new WebView2();
        host.Content = web;
        // Shown before initialising, since WebView2 needs the window handle to exist.
        host.Show();

        CoreWebView2Environment env;
        try
        {
            // A dedicated user data folder: WebView2 defaults to one named after the executable,
            // which can collide with the installed app's own data.
            env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(AppInfo.DataDirectory, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            // No script: the report is data, and it must print exactly as read.
            web.CoreWebView2.Settings.IsScriptEnabled = false;

            // NavigateToString completes asynchronously; this turns the event into an awaitable
            // result, and TrySetResult ignores any later navigation.
            var loaded = new TaskCompletionSource<bool>();
            web.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            web.CoreWebView2.NavigateToString(html);
            if (!await loaded.Task)
                throw new InvalidOperationException("Could not render the report for PDF.");

            var settings = web.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            // Margins are in inches: half an inch on every side.
            settings.MarginTop = settings.MarginBottom = 0.5;
            settings.MarginLeft = settings.MarginRight = 0.5;

            if (!await web.CoreWebView2.PrintToPdfAsync(path, settings))
                throw new IOException("WebView2 could not write the PDF file.");
        }
        finally
        {
            // Runs on success and failure alike, so the hidden window never outlives the export.
            web.Dispose();
            host.Close();
        }
    }
}
