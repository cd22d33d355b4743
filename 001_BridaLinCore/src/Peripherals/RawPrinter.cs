using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BridaLin.Core.Peripherals;

/// <summary>Envia dados RAW (ESC/POS) para impressoras configuradas no Windows, com o nome
/// que aparece em "Dispositivos e Impressoras". Cupons pedem a fila "Imprimir direto" (RAW);
/// se aparecer texto codificado no cliente em vez de cupom, e a fila está em metafile:
/// vá em Impressoras, propriedades da impressora, Avançado, Imprimir direto.</summary>
public static class RawPrinter
{
    /// <summary>
    /// Mirrors the Win32 DOC_INFO_1 layout, which StartDocPrinter expects at level 1, so the field
    /// order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocName = "BridaLin Caixa";

        /// <summary>
        /// Null sends the job to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? OutputFile;

        /// <summary>
        /// RAW makes the spooler pass the bytes to the printer unchanged.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(nint handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, nint bytes, int count, out int written);

    /// <summary>Envia <paramref name="data"/> direto para a impressora <paramref name="printerName"/>.
    /// Lança exceção com mensagem em português se a fila não existir ou recusar o job.</summary>
    public static void Send(string printerName, byte[] data, string documentName = "BridaLin Caixa")
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Impressão pela fila do Windows só funciona no Windows.");
        }
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new ArgumentException("Informe o nome da impressora como aparece no Windows.");
        }

        // The trimmed name is looked up, while error messages show the name as given.
        if (!OpenPrinter(printerName.Trim(), out var handle, nint.Zero))
        {
            // The last error is read right after the failing call, before any other native call
            // can overwrite it.
            var code = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"Impressora \"{printerName}\" não encontrada no Windows (erro {code}).");
        }

        // WritePrinter takes a native pointer, so the bytes are copied to unmanaged memory; the
        // outer finally frees it.
        var buffer = Marshal.AllocCoTaskMem(data.Length);
        try
        {
            Marshal.Copy(data, 0, buffer, data.Length);
            if (StartDocPrinter(handle, 1, new DocInfo { DocName = documentName }) == 0)
            {
                throw new InvalidOperationException($"O Windows não iniciou a impressão (erro {Marshal.GetLastWin32Error()}).");
            }
            try
            {
                StartPagePrinter(handle);
                // A partial write counts as a failure.
                if (!WritePrinter(handle, buffer, data.Length, out var written) || written != data.Length)
                {
                    throw new InvalidOperationException($"A impressora não recebeu o cupom inteiro (erro {Marshal.GetLastWin32Error()}).");
                }
                EndPagePrinter(handle);
            }
            finally
            {
                // Runs even when the write fails, so the job is closed before the handle is.
                EndDocPrinter(handle);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(buffer);
            // The handle is closed only after the job has ended.
            ClosePrinter(handle);
        }
    }

    /// <summary>Lista as impressoras instaladas no Windows (nomes que aparecem em
    /// Dispositivos e Impressoras). Retorna lista vazia fora do Windows ou em caso de erro —
    /// nunca lança exceção, para não travar a tela.</summary>
    public static List<string> InstalledPrinters()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        try
        {
            var names = new List<string>();
            // Local printers are the subkey names under the spooler's registry key.
            using (var local = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
            {
                names.AddRange(local?.GetSubKeyNames() ?? []);
            }
            // For example, ",,srv,q" becomes "\\srv\q".
            using (var network = Registry.CurrentUser.OpenSubKey(@"Printers\Connections"))
            {
                // A chave guarda "servidor,nome-da-impressora" com vírgula no lugar da barra.
                names.AddRange((network?.GetSubKeyNames() ?? []).Select(n => n.Replace(',', '\\')));
            }
            // Names that differ only in case are kept once, and the list is then sorted.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
        }
        catch
        {
            return [];
        }
    }
}
