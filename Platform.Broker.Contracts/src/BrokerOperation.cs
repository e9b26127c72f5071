/*
 * Names travel as text on the wire, and only the values 0 to 12 pass the Enum.IsDefined check in
 * Validate.
 */
namespace Platform.Broker.Contracts;

public enum BrokerOperation
{
    Ping = 0,
    DismCheckHealth = 1,
    DismScanHealth = 2,
    DismRestoreHealth = 3,
    SfcVerifyOnly = 4,
    SfcScanNow = 5,
    ChkdskScan = 6,
    CreateRestorePoint = 7,
    ListRestorePoints = 8,
    MsiUninstall = 9,
    RunUninstaller = 10,
    DeleteRegistryKey = 11,
    DismListFeatures = 12,
}
