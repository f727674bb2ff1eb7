// Stand-in for Eto.Forms (shipped with Rhino 7): the message box the plug-in uses, asked on the console. Written from the plug-in's calls; not Eto's code.
using System;

namespace Eto.Forms
{
    public static class MessageBox
    {
        // Prints the message and reads the answer from standard input: y or yes is Yes, anything else (or none) No.
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type)
        {
            Console.WriteLine("[" + caption + "] " + text + (buttons == MessageBoxButtons.OK ? "" : " (y/n)"));
            if (buttons == MessageBoxButtons.OK)
            {
                return DialogResult.Ok;
            }
            string answer = Console.In.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes" ? DialogResult.Yes : DialogResult.No;
        }
    }

    public enum DialogResult
    {
        Ok,
        Yes,
        No
    }

    public enum MessageBoxButtons
    {
        OK,
        YesNo
    }

    public enum MessageBoxType
    {
        Error,
        Question
    }
}
