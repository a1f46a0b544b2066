using System.Drawing;
using System.IO;

namespace Simulator.Properties
{
    /// <summary>
    /// Resources embedded in the exe.
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// The tray icon, a blank placeholder.
        /// </summary>
        internal static Icon controlpanel
        {
            get
            {
                using (Stream stream = typeof(Resource).Assembly.GetManifestResourceStream("Simulator.Properties.controlpanel.ico"))
                {
                    return new Icon(stream);
                }
            }
        }
    }
}
