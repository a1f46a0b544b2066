using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media;

namespace Simulator
{
    /// <summary>
    /// Extension methods.
    /// </summary>
    static class Extensions
    {
        /// <summary>
        /// The whole command line that Windows holds for the process, or null when it cannot be
        /// read.
        /// </summary>
        internal static string GetCommandLineArgs(this Process process)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    return results.Cast<ManagementBaseObject>().FirstOrDefault()?["CommandLine"] as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        internal static T GetParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }
}
