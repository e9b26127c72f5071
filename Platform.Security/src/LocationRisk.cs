/*
 * Lists six location risk categories; Normal is zero, the default value.
 */
namespace Platform.Security;

public enum LocationRisk
{
    Normal,
    UserData,
    Temp,
    Downloads,
    PublicFolder,
    RecycleBin,
}
