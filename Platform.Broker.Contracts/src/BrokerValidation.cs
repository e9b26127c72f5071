/*
 * Checks a BrokerRequest before anything runs, returning null when it is acceptable or a message
 * for the caller otherwise. The operation must be a defined enum value. ChkdskScan,
 * CreateRestorePoint, MsiUninstall, RunUninstaller and DeleteRegistryKey each require their one
 * parameter in a fixed shape and reject the other parameters, while every other operation must
 * carry none. All patterns are source-generated regexes anchored at both ends, so a partial match
 * never passes.
 */
using System;
using System.Text.RegularExpressions;

namespace Platform.Broker.Contracts;

/// <summary>
/// Input checks. The helper runs as administrator, so a request could make it write a
/// file or delete a program if we accepted arbitrary input; only fixed operations with
/// shape-checked parameters are allowed.
/// </summary>
public static partial class BrokerValidation
{
    /// <summary>
    /// Exactly a letter and a colon, such as C: or d:; BrokerCommands upper-cases it before passing
    /// it to chkdsk.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:$")]
    private static partial Regex VolumePattern();

    [GeneratedRegex(@"^[\p{L}\p{N} ._()\-:]{1,64}$")]
    private static partial Regex DescriptionPattern();

    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex GuidPattern();

    /// <summary>
    /// Example: Machine32:{1234ABCD-...} passes because braces are allowed in the key name, while a
    /// backslash or a missing prefix fails.
    /// </summary>
    [GeneratedRegex(@"^(Machine64|Machine32):[\p{L}\p{N} ._(){}\-]{1,128}$")]
    private static partial Regex AppKeyPattern();

    public static string? Validate(BrokerRequest r)
    {
        // JsonStringEnumConverter also accepts integers by default, so a number outside 0 to 12
        // can arrive and must be refused here.
        if (!Enum.IsDefined(r.Operation)) return "Unknown operation.";

        switch (r.Operation)
        {
            // This case and CreateRestorePoint break rather than return, so the shared check after
            // the switch still rejects ProductCode, AppKey or KeyPath for them.
            case BrokerOperation.ChkdskScan:
                if (r.Volume is null || !VolumePattern().IsMatch(r.Volume))
                    return "Volume must be a drive letter like C:.";
                if (r.Description is not null) return "This operation takes only a volume.";
                break;
            case BrokerOperation.CreateRestorePoint:
                if (r.Description is null || !DescriptionPattern().IsMatch(r.Description))
                    return "Description must be 1-64 letters, digits, spaces or . _ ( ) - :";
                if (r.Volume is not null) return "This operation takes only a description.";
                break;
            case BrokerOperation.MsiUninstall:
                if (r.ProductCode is null || !GuidPattern().IsMatch(r.ProductCode))
                    return "A Windows Installer product code like {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} is required.";
                if (r.Volume is not null || r.Description is not null || r.AppKey is not null || r.KeyPath is not null)
                    return "This operation takes only a product code.";
                return null;
            // The key is addressed as Machine64:<key name> or Machine32:<key name>.
            case BrokerOperation.RunUninstaller:
                if (r.AppKey is null || !AppKeyPattern().IsMatch(r.AppKey))
                    return "An app key like Machine64:<registry key name> is required.";
                if (r.Volume is not null || r.Description is not null || r.ProductCode is not null || r.KeyPath is not null)
                    return "This operation takes only an app key.";
                return null;
            // The publisher/program rule is BrokerRegistryRules.Check.
            case BrokerOperation.DeleteRegistryKey:
                if (r.KeyPath is null) return "A registry key path is required.";
                // The path rules run before the extra-parameter check, so a bad key path is the
                // error reported even when stray fields are also present.
                var keyError = BrokerRegistryRules.Check(r.KeyPath);
                if (keyError is not null) return keyError;
                if (r.Volume is not null || r.Description is not null || r.ProductCode is not null || r.AppKey is not null)
                    return "This operation takes only a key path.";
                return null;
            // Covers Ping, the DISM and SFC operations and ListRestorePoints; Volume and
            // Description are checked here, the other three fields after the switch.
            default:
                if (r.Volume is not null || r.Description is not null)
                    return "This operation takes no parameters.";
                break;
        }

        if (r.ProductCode is not null || r.AppKey is not null || r.KeyPath is not null)
            return "This operation takes no parameters.";
        return null;
    }
}
