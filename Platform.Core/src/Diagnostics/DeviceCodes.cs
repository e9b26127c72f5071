/*
 * Turns a Device Manager problem code into a short phrase, with a general pointer to Device
 * Manager for any code it does not list.
 */
namespace Platform.Core.Diagnostics;

/// <summary>
/// Short wording for the Device Manager problem codes (Win32_PnPEntity.ConfigManagerErrorCode).
/// </summary>
public static class DeviceCodes
{
    /// <summary>
    /// The switch matches exact values only, so 0, negative numbers and unlisted codes such as 2 or
    /// 50 all fall to the default phrase. For example, 28 gives "no driver is installed". Each
    /// phrase is lower-case with no closing period, so the caller supplies the sentence around it.
    /// </summary>
    public static string Describe(int configManagerErrorCode) => configManagerErrorCode switch
    {
        1 => "the device is not configured correctly",
        3 => "the driver may be damaged, or the system is low on memory",
        10 => "the device cannot start",
        12 => "not enough free resources for the device",
        14 => "the device needs a restart to work",
        18 => "the drivers need to be reinstalled",
        19 => "its registry configuration is incomplete or damaged",
        21 => "Windows is removing the device",
        24 => "the device is not present or not all its drivers are installed",
        28 => "no driver is installed",
        29 => "the firmware did not give the device the resources it needs",
        31 => "Windows cannot load the drivers",
        32 => "its driver service is disabled",
        37 => "the driver failed to start",
        38 => "a previous instance of the driver is still in memory",
        39 => "the driver is damaged or missing",
        41 => "the driver loaded but cannot find the hardware",
        43 => "Windows stopped the device because it reported problems",
        45 => "the device is not connected",
        47 => "the device was prepared for safe removal",
        48 => "the driver is blocked from starting",
        52 => "the driver's digital signature cannot be verified",
        _ => "see Device Manager for details",
    };
}
