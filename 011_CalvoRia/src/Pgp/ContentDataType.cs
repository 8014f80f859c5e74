/*
 * Lists three kinds of content data; members take implicit values 0, 1 and 2 in declared order.
 */
namespace CalvoRia.Pgp
{
    public enum ContentDataType
    {
        Binary,

        Text,

        Utf8
    }
}
