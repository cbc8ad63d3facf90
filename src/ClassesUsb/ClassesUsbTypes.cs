/*
 * Declares the wire layouts of messages exchanged with nodes through the gateway: each serialized
 * property carries a SerializedType attribute naming its coding and, where given, a byte count.
 * The request types expose a fixed command byte, a group byte and a node serial. The three batch
 * requests share one command value, the same batch header and the same security block, and differ
 * only in the optional section declared after ReplyDescriptors. RefreshBatchAnswer holds decoded
 * reply fields in a dictionary keyed by BatchFields and gives typed access to them.
 * SetNodeSerialRequest.Send is the only member here that sends anything, and it does so through
 * the gateway factory.
 */
using System;
using System.Collections.Generic;
using USB3GatewayFactory;
using Serializer;

namespace ClassesUsb
{
    /// <summary>
    /// Logger task layout: a nullable mission time stamp, a wrap-around state and one measurement
    /// period per sensor, with reserved gaps of 1, 1 and 6 bytes between them. The reserved
    /// properties have no setter and read as null, so they hold nothing in the object; only the
    /// attribute's byte count describes them.
    /// </summary>
    public class LoggerTask : SerializedStuct
    {
        /// <summary>
        /// Nullable coding, so a task may carry no mission time stamp at all.
        /// </summary>
        [SerializedType(Coding.NullableDateTime01012001)]
        public DateTime? MissionTimeStamp { get; set; }
        [SerializedType(Coding.ReservedBytes, 1)]
        public byte[] reserved1 { get { return null; } }
        [SerializedType(Coding.Byte)]
        public WrapAroundState isWrapAroundEnabled { get; set; }
        [SerializedType(Coding.ReservedBytes, 1)]
        public byte[] reserved2 { get { return null; } }
        [SerializedType(Coding.Byte)]
        public MeasurementPeriod Sensor1MeasurementPeriod { get; set; }
        [SerializedType(Coding.Byte)]
        public MeasurementPeriod Sensor2MeasurementPeriod { get; set; }
        [SerializedType(Coding.Byte)]
        public MeasurementPeriod Sensor3MeasurementPeriod { get; set; }
        [SerializedType(Coding.ReservedBytes, 6)]
        public byte[] reserved3 { get { return null; } }
    }
    /// <summary>
    /// Status layout: the current task nested with Struct coding, then four unsigned 4-byte
    /// counters, one for the battery and one per sensor.
    /// </summary>
    public class LogStatus : SerializedStuct
    {
        [SerializedType(Coding.Struct)]
        public LoggerTask CurrentTask { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 batteryLogCount { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 sensor1LogCount { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 sensor2LogCount { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 sensor3LogCount { get; set; }
    }
    public class SetNodeSerialRequest : SerializedStuct
    {
        /// <summary>
        /// Getter-only, so every instance carries this same command byte and callers cannot change
        /// it.
        /// </summary>
        [SerializedType(Coding.Byte)]
        public byte Command { get { return 0x53; } }
        [SerializedType(Coding.Byte)]
        public byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 NodeSerialID { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 NewSerialID { get; set; }

        /// <summary>
        /// Puts tempNodeSerialId into NodeSerialID and also uses it as the address given to the
        /// factory, while newNodeSerialId travels as the value to set; Group is always 0. TxPower
        /// is passed by ref straight through, so sendMessageToNodeVoid can change the caller's
        /// variable. Nothing is returned, so any reply or failure is left to the factory.
        /// </summary>
        public static void Send(Usb3GatewayFactory factory, Password access, ref Range TxPower, Int32 tempNodeSerialId, Int32 newNodeSerialId)
        {
            SetNodeSerialRequest rq = new SetNodeSerialRequest();
            rq.NodeSerialID = tempNodeSerialId;
            rq.NewSerialID = newNodeSerialId;
            rq.Group = 0;
            factory.sendMessageToNodeVoid(access, tempNodeSerialId, ref TxPower, rq);
        }
    }

    /// <summary>
    /// Attribute that carries one Type. The constructor sets it, and it stays settable afterwards.
    /// </summary>
    public class ObjectType: Attribute
    {
        public Type type { get; set; }

        public ObjectType(Type type)
        {
            this.type = type;
        }
    }
    #region refresh Logger batch

    /// <summary>
    /// Decoded reply fields keyed by BatchFields. The dictionary stays null until deserialization
    /// or the first AddFieldValue fills it, and every accessor here treats null as empty.
    /// </summary>
    public class RefreshBatchAnswer : SerializedStuct
    {
        [SerializedType(Coding.Dictionary)]
        public Dictionary<BatchFields, Object> LoggerFields { get; set; }
        /// <summary>
        /// Returns false both when the dictionary is null and when the key is absent. A field
        /// stored with a null value still counts as present.
        /// </summary>
        public Boolean IsExist(BatchFields field)
        {
            if (LoggerFields == null)
            {
                return false;
            }
            else
            {
                return LoggerFields.ContainsKey(field);
            }
        }
        /// <summary>
        /// Creates the dictionary on first use. A duplicate key overwrites the old value instead of
        /// throwing, so the last value added wins.
        /// </summary>
        public void AddFieldValue(BatchFields field, Object value)
        {
            if (LoggerFields == null)
            {
                LoggerFields = new Dictionary<BatchFields, object>();
            }
            if (!LoggerFields.ContainsKey(field))
            {
                LoggerFields.Add(field, value);
            }
            else
            {
                LoggerFields[field] = value;
            }
        }
        /// <summary>
        /// Returns default(T) when the dictionary is null or the field is missing, e.g. 0 for int
        /// or null for string. For an enum T, Enum.ToObject accepts any boxed integral value, so a
        /// stored byte 3 becomes the member with value 3 even when the enum's underlying type is
        /// int. Any other T is a plain unboxing cast that needs the exact stored type: a boxed byte
        /// read as int throws InvalidCastException, and a stored null read as a non-nullable value
        /// type throws.
        /// </summary>
        public T GetField<T>(BatchFields field)
        {
            Object res;
            if (LoggerFields != null && LoggerFields.TryGetValue(field, out res))
            {
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.ToObject(typeof(T), res);
                }
                else
                {
                    return (T)res;
                }
            }
            return default(T);
        }
    }
    
    /// <summary>
    /// Batch request with the shared header, time stamps and security-check values, ending at
    /// ReplyDescriptors, a list of BatchFields, which is the same key type RefreshBatchAnswer uses.
    /// It has no optional section.
    /// </summary>
    public class RefreshBatchRequest : SerializedStuct, BatchStruct
    {
        /// <summary>
        /// All three batch requests return this same command byte. Their layouts differ only in
        /// what follows ReplyDescriptors.
        /// </summary>
        [SerializedType(Coding.Byte)]
        public Byte Command { get { return 0x45; } }
        [SerializedType(Coding.Byte)]
        public Byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 NodeSerialID { get; set; }

        //BatchStruct
        [SerializedType(Coding.Byte)]
        public Range RFPower { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WakeupDiration { get; set; }
        [SerializedType(Coding.Byte)]
        public DomPass DomPass { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 DomainOrPassword { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte BatchNumber { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WkpRtrLim { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte NumberOfRetries { get; set; }

        [SerializedType(Coding.DateTime01012001)]
        public DateTime InfoTimeStamp { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime SecurityTimeStamp { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckDomain { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword1 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword2 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword3 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword4 { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime NewDateTime { get; set; }
        [SerializedType(Coding.LengthAndBytes)]
        public BatchFields[] ReplyDescriptors { get; set; }


    }
    /// <summary>
    /// Same leading layout as RefreshBatchRequest, followed by a constant optional-field marker, a
    /// report period and a datalog byte.
    /// </summary>
    public class SetReportBatchRequest : SerializedStuct, BatchStruct
    {
        [SerializedType(Coding.Byte)]
        public Byte Command { get { return 0x45; } }
        [SerializedType(Coding.Byte)]
        public Byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 NodeSerialID { get; set; }

        //BatchStruct
        [SerializedType(Coding.Byte)]
        public Range RFPower { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WakeupDiration { get; set; }
        [SerializedType(Coding.Byte)]
        public DomPass DomPass { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 DomainOrPassword { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte BatchNumber { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WkpRtrLim { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte NumberOfRetries { get; set; }

        [SerializedType(Coding.DateTime01012001)]
        public DateTime InfoTimeStamp { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime SecurityTimeStamp { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckDomain { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword1 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword2 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword3 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword4 { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime NewDateTime { get; set; }
        [SerializedType(Coding.LengthAndBytes)]
        public BatchFields[] ReplyDescriptors { get; set; }

        /// <summary>
        /// Getter-only marker, declared just before the two report fields it precedes.
        /// </summary>
        [SerializedType(Coding.Byte)]
        public Byte SetAlarmOptionalField { get { return 0x04; } }
        [SerializedType(Coding.Byte)]
        public MeasurementPeriod ReportTask { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte DatalogTask { get; set; }

    }
    /// <summary>
    /// Same leading layout, followed by a constant marker, a nullable last-known mission time
    /// stamp, a 3-byte top page number and a page window map coded as LengthAndBytes.
    /// </summary>
    public class DownloadLogBatchRequest : SerializedStuct, BatchStruct
    {
        [SerializedType(Coding.Byte)]
        public Byte Command { get { return 0x45; } }
        [SerializedType(Coding.Byte)]
        public Byte Group { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 NodeSerialID { get; set; }

        //BatchStruct
        [SerializedType(Coding.Byte)]
        public Range RFPower { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WakeupDiration { get; set; }
        [SerializedType(Coding.Byte)]
        public DomPass DomPass { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 DomainOrPassword { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte BatchNumber { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte WkpRtrLim { get; set; }
        [SerializedType(Coding.Byte)]
        public Byte NumberOfRetries { get; set; }

        [SerializedType(Coding.DateTime01012001)]
        public DateTime InfoTimeStamp { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime SecurityTimeStamp { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckDomain { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword1 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword2 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword3 { get; set; }
        [SerializedType(Coding.Integer4)]
        public UInt32 SecurityCheckPassword4 { get; set; }
        [SerializedType(Coding.DateTime01012001)]
        public DateTime NewDateTime { get; set; }
        [SerializedType(Coding.LengthAndBytes)]
        public BatchFields[] ReplyDescriptors { get; set; }

        [SerializedType(Coding.Byte)]
        public Byte DownloadOptionalField { get { return 0x01; } }
        [SerializedType(Coding.NullableDateTime01012001)]
        public DateTime? LastKnownMissionTimeStamp { get; set; }
        [SerializedType(Coding.Integer3)]
        public Int32 TopPageNumber { get; set; }
        [SerializedType(Coding.LengthAndBytes)]
        public Byte[] PageWindowMap { get; set; }


    }
    #endregion
}
