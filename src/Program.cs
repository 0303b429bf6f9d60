/*
 * Builds the tool window and runs its message loop only when its CanOpen property is true.
 */
using System;
using System.Windows.Forms;

namespace CrimpControlSoftware
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DeviceForm form = new DeviceForm();
            if (form.CanOpen)
                Application.Run(form);
        }
    }
}
