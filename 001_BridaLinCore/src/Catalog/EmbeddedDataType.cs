/*
 * Defines EmbeddedDataType, which tells embedded price values apart from embedded weight values.
 */
namespace BridaLin.Core.Catalog
{
    public enum EmbeddedDataType { PRICE, WEIGHT }
}
