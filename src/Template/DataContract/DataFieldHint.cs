/*
 * Lists usage hints for a data field; None is the zero default.
 */
namespace NetReporter.Template.DataContract;

public enum DataFieldHint
{
    None,
    GroupKey,
    ImageSource,
    Url,
    Barcode,
    QrCode,
    StyleName,
    Language,
    CountValue,
}
