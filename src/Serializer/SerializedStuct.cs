using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Serializer
{
    /// <summary>
    /// Base of every request and answer layout: the properties marked with SerializedType, in
    /// declaration order, make up its bytes.
    /// </summary>
    public abstract class SerializedStuct
    {
        private static readonly DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0);

        /// <summary>
        /// Multi-byte numbers go high byte first; dates as whole seconds since 2001-01-01.
        /// </summary>
        public List<byte> Serialize()
        {
            List<byte> result = new List<byte>();
            IEnumerable<PropertyInfo> properties = GetType().GetProperties().OrderBy(p => p.MetadataToken);
            foreach (PropertyInfo property in properties)
            {
                SerializedType type = (SerializedType)Attribute.GetCustomAttribute(property, typeof(SerializedType));
                if (type == null)
                    continue;
                object value = property.GetValue(this, null);
                switch (type.Coding)
                {
                    case Coding.Byte:
                        result.Add(Convert.ToByte(value));
                        break;
                    case Coding.Integer3:
                        AddBigEndian(result, Convert.ToInt64(value), 3);
                        break;
                    case Coding.Integer4:
                        AddBigEndian(result, Convert.ToInt64(value), 4);
                        break;
                    case Coding.DateTime01012001:
                    case Coding.NullableDateTime01012001:
                        long seconds = value == null ? 0 : (((DateTime)value).Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond;
                        AddBigEndian(result, seconds, 4);
                        break;
                    case Coding.ReservedBytes:
                        result.AddRange(new byte[type.Count]);
                        break;
                    case Coding.LengthAndBytes:
                        List<byte> items = value == null ? new List<byte>() : ((IEnumerable)value).Cast<object>().Select(Convert.ToByte).ToList();
                        result.Add((byte)items.Count);
                        result.AddRange(items);
                        break;
                    case Coding.Struct:
                        result.AddRange(((SerializedStuct)value).Serialize());
                        break;
                    default:
                        throw new NotSupportedException("No encoding for " + type.Coding + " in " + property.Name);
                }
            }
            return result;
        }

        private static void AddBigEndian(List<byte> result, long value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
                result.Add((byte)(value >> shift));
        }
    }
}
