namespace Simulator
{
    /// <summary>
    /// How to start the simulator program of one controller type, from CtrlManifest.cfg.
    /// </summary>
    class ControllerStartupInfo
    {
        internal string ControllerType { get; set; }
        internal string ExeFilePath { get; set; }
        internal string Arguments { get; set; }
    }
}
