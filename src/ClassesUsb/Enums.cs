namespace ClassesUsb
{
    // Each travels as one byte; the gateway's documents that name their values are not at hand,
    // so a value is a number cast to the enum.

    /// <summary>
    /// How Password.passwordHash is interpreted: as a domain or as a password.
    /// </summary>
    public enum DomPass : byte
    {
    }

    /// <summary>
    /// Descriptor of one field of a batch reply.
    /// </summary>
    public enum BatchFields : byte
    {
    }

    public enum MeasurementPeriod : byte
    {
    }

    public enum WrapAroundState : byte
    {
    }
}
