namespace Simulator
{
    /// <summary>
    /// One EXIO board of a controller in Connection.cfg.
    /// </summary>
    class ExioInfo
    {
        internal ushort BusType { get; set; }
        internal ushort SlaveAddr { get; set; }
        internal string ExioName { get; set; }
    }
}
