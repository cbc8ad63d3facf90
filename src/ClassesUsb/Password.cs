/*
 * Pairs a DomPass selector with a 32-bit password hash.
 */
using System;

namespace ClassesUsb
{
    public class Password
    {
        public DomPass DomPass { get; set; }
        public UInt32 passwordHash { get; set; }        
    }
}
