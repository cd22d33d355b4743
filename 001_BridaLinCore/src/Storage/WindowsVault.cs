using System.Security.Cryptography;
using System.Text;
using BridaLin.Core.Offline;

namespace BridaLin.Core.Storage;

/// <summary>
/// Protege segredos locais com o DPAPI do usuario atual. O texto protegido e Base64;
/// texto que nao foi protegido por este usuario nao e aceito.
/// </summary>
public sealed class WindowsVault : IDataProtector
{
#pragma warning disable CA1416 // DPAPI: no Windows o pacote real; fora dele o substituto de stubs/.
    public string Protect(string value)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string value)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
#pragma warning restore CA1416
}
