namespace Platform.Core.Software.Uninstaller;

/// <summary>One service registration.</summary>
public sealed record ServiceFact(string Name, string Display, string ImagePath, string StartMode, bool IsDriver);

/// <summary>One scheduled task and its action.</summary>
public sealed record TaskFact(string Path, string Action);

/// <summary>One shortcut file, its target, and whether the target exists.</summary>
public sealed record ShortcutFact(string Link, string Target, bool TargetExists);

/// <summary>One registry value: its key, name and data.</summary>
public sealed record RegistryValueFact(string Key, string Name, string Data);
