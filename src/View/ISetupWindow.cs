/*
 * Setup window with show, close and modal display. Its Closing event passes CancelEventArgs, which
 * carry a Cancel flag; Closed is a plain event.
 */
using System;

namespace zaldeRia.Setup.View
{
    public interface ISetupWindow
    {
        void Show();
        void Close();

        event System.ComponentModel.CancelEventHandler Closing;

        event EventHandler Closed;

        bool? ShowDialog();
    }
}
