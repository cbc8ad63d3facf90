using System;

namespace Serializer
{
    /// <summary>
    /// Marks a property as part of the wire layout; Count is the run length of ReservedBytes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializedType : Attribute
    {
        public Coding Coding { get; set; }
        public int Count { get; set; }

        public SerializedType(Coding coding)
            : this(coding, 0)
        {
        }

        public SerializedType(Coding coding, int count)
        {
            Coding = coding;
            Count = count;
        }
    }
}
