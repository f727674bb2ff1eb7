// The host's part, run as a program: mono Finch.Example.exe <definition file>
using System;
using System.IO;
using Grasshopper;

namespace Finch.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Finch.Example.exe <definition file>");
                // Exit code 2 marks a wrong argument count.
                return 2;
            }
            // The plugin DLL is looked up in the program's base directory, not the working
            // directory, and loaded before the category queries below.
            Host.LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Finch.GrasshopperPlugin.dll"));
            var icon = Instances.ComponentServer.GetCategoryIcon("Finch");
            // With no icon, the null-conditional reads give empty Width and Height, so this prints
            // "icon x".
            Console.WriteLine("Finch category: symbol '" + Instances.ComponentServer.GetCategorySymbolName("Finch") + "', icon " + icon?.Width + "x" + icon?.Height);
            var host = new Host();
            host.Run(File.ReadAllText(args[0]));
            Console.Write(host.Print());
            return 0;
        }
    }
}
