namespace Platform.Core.Inventory;

/// <summary>A non-OK device from the CIM_PnPEntity snapshot.</summary>
public sealed record DeviceProblem(string Name, string DeviceClass, int ErrorCode);
