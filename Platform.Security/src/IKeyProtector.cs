/*
 * Pairs two byte-array transforms, Protect and its counterpart Unprotect, behind one contract.
 */
namespace Platform.Security;

public interface IKeyProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
