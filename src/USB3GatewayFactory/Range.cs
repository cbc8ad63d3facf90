namespace USB3GatewayFactory
{
    /// <summary>
    /// Radio transmit power for a request to a node; travels as one byte.
    /// </summary>
    public enum Range : byte
    {
    }
}
