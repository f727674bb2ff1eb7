// Stand-in for RhinoCommon (Rhino 7 SDK): RhinoApp (UI-thread queue, command line) and RhinoMath. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly BlockingCollection<(Delegate method, object[] args)> uiQueue = new BlockingCollection<(Delegate, object[])>();

        // Never runs the call inline: the host runs it later through RunPendingUiAction.
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            uiQueue.Add((method, args));
        }

        // Host-facing: takes one queued call (waiting up to the timeout), runs it on this thread.
        public static bool RunPendingUiAction(int millisecondsTimeout)
        {
            if (!uiQueue.TryTake(out var call, millisecondsTimeout))
            {
                return false;
            }
            try
            {
                call.method.DynamicInvoke(call.args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }

        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
        }
    }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;

        // The factor from one unit system to another.
        public static double UnitScale(UnitSystem from, UnitSystem to) => Millimeters(from) / Millimeters(to);

        private static double Millimeters(UnitSystem unit)
        {
            switch (unit)
            {
                case UnitSystem.Centimeters: return 10;
                case UnitSystem.Decimeters: return 100;
                case UnitSystem.Meters: return 1000;
                case UnitSystem.Kilometers: return 1000000;
                case UnitSystem.Microinches: return 0.0000254;
                case UnitSystem.Mils: return 0.0254;
                case UnitSystem.Inches: return 25.4;
                case UnitSystem.Feet: return 304.8;
                default: return 1;
            }
        }
    }
}
