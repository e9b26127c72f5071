using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Platform.App.Services;
using Platform.Security;

namespace Platform.App.ViewModels;

/// <summary>Settings page: where the local data lives, an "Open folder" button, the security module and
/// reputation lookup options, and the graphics setting. Reads elevation state to describe how this run
/// is launched.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly SharedState _state;
    private SecuritySettings _security;
    private readonly bool _appliedSecurity;
    private readonly SecurityKeyStore _keys;

    [ObservableProperty] private string _reputationKeyMessage;

    /// <summary>The providers the choice offers. MalwareBazaar needs no account; VirusTotal needs a free key.</summary>
    public IReadOnlyList<string> ReputationProviders { get; } = ["MalwareBazaar", "VirusTotal"];

    /// <param name="state">Shared application state (admin flag, render setting).</param>
    public SettingsViewModel(SharedState state, SecuritySettings security)
    {
        _state = state;
        _security = security;
        // The security state this process started with is kept apart from the saved state, so the
        // note can tell when a change is still waiting for a restart.
        _appliedSecurity = security.Enabled;
        _keys = new SecurityKeyStore(AppInfo.DataDirectory);
        _useHardware = RenderSettings.UseHardware;
        // Like the security flag, this snapshot stays fixed for the whole run; the render note
        // compares it with the live value.
        _appliedHardware = RenderSettings.UseHardware; // what this process was started with
    }

    /// <summary>Whether the security module is on. Takes effect after a restart.</summary>
    public bool SecurityModuleEnabled
    {
        get => _security.Enabled;
        set
        {
            if (value == _security.Enabled)
                return;
            // The settings are replaced with a modified copy instead of being edited in place, and
            // the copy is written straight away.
            _security = _security with { Enabled = value };
            try
            {
                _security.Save(AppInfo.DataDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show("Could not save the setting: " + ex.Message, Title);
            }

            // Both properties are raised even after a failed save, so the switch and its note keep
            // matching the in-memory value.
            OnPropertyChanged(nameof(SecurityModuleEnabled));
            OnPropertyChanged(nameof(SecurityModuleNote));
        }
    }

    /// <summary>Status line under that switch: either that a change applies at the next start, or the
    /// module's version and state, and that it relies on Microsoft Defender with no virus signatures of its own.</summary>
    public string SecurityModuleNote
    {
        get
        {
            // Once the saved value differs from the one this run started with, the note asks for a
            // restart rather than reporting a module state that is not in force yet.
            if (_appliedSecurity != _security.Enabled)
                return "Saved. Restart the app to apply.";

            return $"Security module {SecurityModule.Version}: {(_appliedSecurity ? "on" : "off")}. Powered by Microsoft Defender: it reads Windows Security, looks for warning signs and can ask Defender to scan. It has no virus signatures of its own.";
        }
    }

    private void SaveSecurity(SecuritySettings value)
    {
        _security = value;
        try
        {
            _security.Save(AppInfo.DataDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Could not save the setting: " + ex.Message, Title);
        }
    }

    /// <summary>Whether Threat Check may ask a reputation service about files it finds suspicious.</summary>
    public bool ReputationEnabled
    {
        get => _security.ReputationEnabled;
        set
        {
            if (value == _security.ReputationEnabled)
                return;
            SaveSecurity(_security with { ReputationEnabled = value });
            OnPropertyChanged(nameof(ReputationEnabled));
        }
    }

    /// <summary>Which service is asked.</summary>
    public string ReputationProvider
    {
        get => _security.ReputationProvider.ToString();
        set
        {
            // Text that names no provider is ignored, and picking the current provider again does
            // not write the settings a second time.
            if (!Enum.TryParse<ReputationProviderKind>(value, out var kind) || kind == _security.ReputationProvider)
                return;
            SaveSecurity(_security with { ReputationProvider = kind });
            OnPropertyChanged(nameof(ReputationProvider));
        }
    }

    /// <summary>The promise, as words.</summary>
    public string ReputationDisclosure =>
        "When this is on, the SHA-256 fingerprint (a 64-character hash) of a program file that Threat Check has flagged, or that you pick yourself, is sent over HTTPS to the service you choose below (MalwareBazaar by abuse.ch, or VirusTotal), together with your own API key. The file itself, its name and path, and your PC's name are never sent. The answer is only added as evidence to a finding; it never decides anything by itself.";

    /// <summary>Whether a key is saved, and how it is stored.</summary>
    public string ReputationKeyStatus => _keys.Describe();

    /// <summary>Saves a typed key from the given password box, and clears the box.</summary>
    [RelayCommand]
    private void SaveReputationKey(object box)
    {
        var key = (box as PasswordBox)?.Password;
        if (!SaveReputationKeyText(key))
            return;
        (box as PasswordBox)?.Clear();
    }

    /// <summary>Saves a typed key. Returns false when it does not look like one (or could not be saved).</summary>
    public bool SaveReputationKeyText(string key)
    {
        try
        {
            // Save returns false for text that does not look like a key, and throws for file or
            // encryption failures; both cases leave the box's contents in place.
            if (!_keys.Save(key))
            {
                ReputationKeyMessage = "That does not look like an API key (8 to 200 visible characters, no spaces). Nothing was saved.";
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            ReputationKeyMessage = "The key could not be saved: " + ex.Message;
            return false;
        }

        ReputationKeyMessage = "Key saved.";
        // The status text is computed from the key store, so it has to be raised by hand after
        // every save or removal.
        OnPropertyChanged(nameof(ReputationKeyStatus));
        return true;
    }

    /// <summary>Forgets the saved key.</summary>
    [RelayCommand]
    private void RemoveReputationKey()
    {
        _keys.Remove();
        ReputationKeyMessage = "Key removed.";
        OnPropertyChanged(nameof(ReputationKeyStatus));
    }

    /// <inheritdoc />
    public override string Title => "Settings & Permissions";

    /// <summary>Shared state.</summary>
    public SharedState State => _state;

    /// <summary>Local data folder.</summary>
    public string DataDirectory => AppInfo.DataDirectory;

    /// <summary>Version and runtime line shown on the page.</summary>
    public string Version => $"{AppInfo.ProductName} {AppInfo.Version} · .NET {Environment.Version} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";

    /// <summary>Whether this window is running elevated.</summary>
    public bool IsElevated
    {
        get
        {
            // The identity is disposed straight after the role check; every read of this property
            // asks Windows again rather than using a cached answer.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Plain-language description of how this run is launched.</summary>
    public string RightsText => IsElevated
        ? "This window is running as administrator. That is not needed: every feature in this version works as a standard user."
        : "Running as a standard user (recommended). This version only reads: no feature needs administrator rights.";

    /// <summary>Whether the optional PDF engine is available right now.</summary>
    public bool PdfAvailable => ReportExporter.PdfAvailable();

    private bool _useHardware;

    private readonly bool _appliedHardware;

    /// <summary>Graphics setting, applied the next time the app starts.</summary>
    public bool UseHardwareGraphics
    {
        get => _useHardware;
        set
        {
            // The graphics choice is saved only when the value actually changes, and it takes
            // effect at the next start.
            if (SetProperty(ref _useHardware, value))
            {
                RenderSettings.Save(value);
                OnPropertyChanged(nameof(RenderNote));
            }
        }
    }

    /// <summary>What this run is using and what it becomes on the next start.</summary>
    public string RenderNote => _appliedHardware == _useHardware
        ? "Currently using " + (_appliedHardware ? "hardware" : "software") + " drawing."
        : "Saved. Restart the app to apply.";

    /// <summary>Opens the local data folder in Explorer (never a file we did not create).</summary>
    [RelayCommand]
    private void OpenDataFolder()
    {
        // The folder is created before it is shown, so Explorer is never handed a path that does
        // not exist yet.
        Directory.CreateDirectory(DataDirectory);
        SafeLauncher.RevealInExplorer(DataDirectory);
    }
}
