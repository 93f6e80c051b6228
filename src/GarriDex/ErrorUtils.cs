/*
 * Shows an exception's message and stack trace in a modal error dialog.
 */
using System;
using System.Windows.Forms;

namespace GarriDex;

internal class ErrorUtils
{
    public static void ShowFatalError(Exception ex)
    {
        MessageBox.Show(" A intervenit o eroare." + ex.Message + "\n" + ex.StackTrace, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
}
