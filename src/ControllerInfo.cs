using System.Collections.Generic;

namespace Simulator
{
    /// <summary>
    /// One controller of the topology in Connection.cfg.
    /// </summary>
    class ControllerInfo
    {
        internal string ControllerName { get; set; }
        internal byte BusNo { get; set; }
        internal byte ControllerNo { get; set; }
        internal List<ExioInfo> ExioCtrl { get; set; }
        internal int NumOfExio { get; set; }
    }
}
