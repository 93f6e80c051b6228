/*
 * Starts the application: it logs the run and its arguments, then opens
 * FormDesktopCryptographicOperations in the mode the command line asks for. The first argument
 * selects the mode ("all", "verify", "sign", "encrypt" or "decrypt"), and the second is the file.
 * The first check that matches runs its window and returns; an unknown mode opens nothing. Errors
 * while choosing or running that window are shown in the Eroare form, with the message and stack
 * trace.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GarriDex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // These header lines separate runs in the shared log; like every DiskLogger call, they
            // write only when logging is enabled in the registry.
            DiskLogger.Log("");
            DiskLogger.Log(
                "---------------------------------------------------------------------------------------------------------");
            DiskLogger.Log("Starting");

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    DiskLogger.Log("Paramter: " + args[i]);
                }

                

                // Setările pentru control
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                #region switch parametri
                try
                {

                    // With no arguments, the main window opens without a file.
                    if (args.Length == 0)
                    {
                        Application.Run(new FormDesktopCryptographicOperations());
                        return;
                    }
                    // Example: "all contract.pdf.P7M" opens for verification, because the
                    // extension check ignores case; "all contract.pdf" opens for signing.
                    if (args[0] == "all")
                    {
                        if (System.IO.Path.GetExtension(args[1]).ToLowerInvariant() == ".p7m" || System.IO.Path.GetExtension(args[1]).ToLowerInvariant() == ".p7s")
                        {
                            //deschidere fisier cu status semnat
                            Application.Run(new FormDesktopCryptographicOperations(args[1], "verify"));
                        }
                        else
                        {
                            //semnare fisier
                            Application.Run(new FormDesktopCryptographicOperations(args[1], "sign"));
                        }
                        return;
                    }


                    // Other extensions skip this block and match no later mode, so Main returns
                    // without showing a window.
                    if (args[0] == "verify")
                    {
                        if (System.IO.Path.GetExtension(args[1]).ToLower() == ".p7m" || System.IO.Path.GetExtension(args[1]).ToLower() == ".p7s")
                        {
                            //deschidere fisier cu status semnat
                            Application.Run(new FormDesktopCryptographicOperations(args[1], "verify"));
                            return;
                        }
                    }

                    if (args[0] == "sign")
                    {
                        //semnare fisier
                        Application.Run(new FormDesktopCryptographicOperations(args[1], "sign"));
                        return;
                    }

                    if (args[0] == "encrypt")
                    {
                        Application.Run(new FormDesktopCryptographicOperations(args[1], "encrypt"));
                        return;
                    }

                    if (args[0] == "decrypt")
                    {
                        Application.Run(new FormDesktopCryptographicOperations(args[1], "decrypt"));
                        return;
                    }

                }
                catch (Exception exe)
                {
                    // Also reached when a mode comes without a file name, since reading args[1]
                    // then throws.
                    Application.Run(new Eroare() { ErrorMessage = exe.Message + "\n\n" + exe.StackTrace });
                    return;
                }
                #endregion


            }
            catch (Exception)
            {
                // Reached for failures outside the inner try, including one raised while the
                // Eroare form itself runs.
                MessageBox.Show("Eroare la deschiderea GarriDex", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            
        }
    }
}
