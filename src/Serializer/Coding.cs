namespace Serializer
{
    /// <summary>
    /// How one property of a SerializedStuct travels on the wire.
    /// </summary>
    public enum Coding
    {
        Byte,
        Integer3,
        Integer4,
        DateTime01012001,
        NullableDateTime01012001,
        ReservedBytes,
        LengthAndBytes,
        Struct,
        Dictionary
    }
}
