/*
 * Lists the value kinds a data field can have; Unknown is the zero default.
 */
namespace NetReporter.Template.DataContract;

public enum DataFieldKind
{
    Unknown,
    Object,
    Array,
    String,
    Decimal,
    Integer,
    Boolean,
    Date,
    DateTime,
}
