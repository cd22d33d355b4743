/*
 * Peripheral configuration enums covering device kinds, communication port types including a
 * simulator, printer brands and scale protocols.
 */
namespace BridaLin.Core.Peripherals
{
    public enum PeripheralType { PRINTER, SCALE, CASH_DRAWER, CUSTOMER_DISPLAY, BARCODE_SCANNER }
    public enum CommunicationPortType { SERIAL_COM, USB, TCP_ETHERNET, WINDOWS_SPOOLER, SIMULATOR }
    public enum PrinterBrand { GENERIC_ESCPOS, EPSON, BEMATECH, ELGIN, DARUMA }
    public enum ScaleProtocol { TOLEDO_P03, FILIZOLA_P05, URANO_POP, ELGIN_DP }
}
