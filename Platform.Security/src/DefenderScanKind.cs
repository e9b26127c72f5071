/*
 * Lists the three Defender scan kinds; Quick is zero, the enum's default value.
 */
namespace Platform.Security;

public enum DefenderScanKind
{
    Quick,
    Full,
    Custom,
}
