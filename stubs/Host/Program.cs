/*
 * Example host (a stand-in for the real host program): loads the CommonTask assembly, creates each
 * IPlugin in it, displays it with the task-server root from the command line, and runs until
 * stopped.
 *   mono Host.exe <task-server root>
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ToolCore;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var assembly = Assembly.Load("CommonTask");
            foreach (var type in assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var plugin = (IPlugin)Activator.CreateInstance(type, true);
                plugin.Display(new PluginParam { Host = args[0] });
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
