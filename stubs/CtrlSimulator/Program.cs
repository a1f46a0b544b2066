// A plain stand-in for a controller simulator program: the real ones come with the device driver,
// not with this project. Its one window is titled with its command-line arguments and stays open
// until it is closed or killed.
using System;
using System.Windows.Forms;

namespace CtrlSimulator
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Form { Text = String.Join(" ", args) });
        }
    }
}
