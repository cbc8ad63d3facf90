using System;
using USB3GatewayFactory;

namespace ClassesUsb
{
    /// <summary>
    /// The fields of a batch request that Usb3GatewayFactory fills in from the send's power and
    /// credentials.
    /// </summary>
    public interface BatchStruct
    {
        Range RFPower { get; set; }
        DomPass DomPass { get; set; }
        UInt32 DomainOrPassword { get; set; }
    }
}
