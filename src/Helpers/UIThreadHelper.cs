/*
 * Lets code on a worker thread show a Rhino message box: ShowDialog queues it on the UI thread and
 * blocks until the user answers, and ShowError is its OK-only error form.
 */
using System;
using System.Threading;
using Eto.Forms;
using Rhino;

namespace Finch
{
    /// <summary>
    /// Shows messages to the user on the UI thread, for callers on worker threads.
    /// </summary>
    public static class UIThreadHelper
    {
        public static void ShowError(string message, string title)
        {
            ShowDialog(message, title, MessageBoxButtons.OK, MessageBoxType.Error);
        }

        public static DialogResult ShowDialog(string message, string title, MessageBoxButtons buttons, MessageBoxType type)
        {
            DialogResult result = DialogResult.No;
            using (var answered = new ManualResetEventSlim())
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    result = MessageBox.Show(message, title, buttons, type);
                    answered.Set();
                }));
                // The event is disposed only after this wait returns, so the UI-thread lambda
                // never sets a disposed event.
                answered.Wait();
            }
            return result;
        }
    }
}
