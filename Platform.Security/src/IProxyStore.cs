/*
 * Reads and writes proxy settings as a single ProxyValues value.
 */
namespace Platform.Security;

public interface IProxyStore
{
    ProxyValues Read();

    void Write(ProxyValues values);
}
