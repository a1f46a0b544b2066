namespace Simulator
{
    /// <summary>
    /// The config dirs read from Bootstrapper.cfg; null until it sets them.
    /// </summary>
    class Bootstrapper
    {
        internal string DefaultConfigDir { get; set; }
        internal string OEMConfigDir { get; set; }
    }
}
