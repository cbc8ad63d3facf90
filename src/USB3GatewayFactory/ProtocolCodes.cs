namespace USB3GatewayFactory
{
    /// <summary>
    /// Command bytes that the gateway sends unasked.
    /// </summary>
    public enum ProtocolCodes : byte
    {
        COMMAND_DISPLAY_PROMPT = 0x50
    }
}
