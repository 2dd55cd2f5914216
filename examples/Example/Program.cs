/*
 * Runs a small licensing demonstration in a window whose only job is to show progress. Main checks
 * the arguments, then runs every step from the window's Shown event on the UI thread and closes
 * the window when they finish. Run validates the given code, saves it to a file in the temp folder
 * and reads it back into a second client. With four arguments it also asks the service to activate
 * a key. Each stage swaps in a new ProgressControl, and every result is printed to the console.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace App.Licensing.Example
{
    /// <summary>
    /// Validates a license code, keeps it in a file and asks a licence service to activate a key,
    /// showing its progress in a window that closes by itself.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Total number of progress stages, passed to every ProgressControl. Run passes this same
        /// value as the last step so that "Done" shows a full bar.
        /// </summary>
        private const int Steps = 3;

        [STAThread]
        private static int Main(string[] args)
        {
            // Two arguments run validation and the file round trip; four also run online
            // activation. Any other count prints usage and exits with 2 without opening a window.
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe VALIDATION_KEY LICENSE_CODE [SERVICE_ADDRESS ACTIVATION_KEY]");
                return 2;
            }
            Form window = new Form();
            window.Text = "App.Licensing";
            window.ClientSize = new System.Drawing.Size(201, 78);
            // Run executes synchronously inside Shown, so the message loop is blocked until it
            // returns. Closing the window afterwards ends Application.Run and lets Main return.
            window.Shown += delegate
            {
                Run(window, args);
                window.Close();
            };
            Application.Run(window);
            // Returns 0 whenever the window ran; success or failure of each step shows only on the
            // console.
            return 0;
        }

        private static void Run(Form window, string[] args)
        {
            string key = args[0];
            Show(window, "Validating the license code", 0);
            ActivationClient client = new ActivationClient(args[1], key);
            Console.WriteLine("Status: " + client.Status);
            // Only the error stored under ValidationFailed is shown; errors stored under other
            // states are not printed here.
            Console.WriteLine("Error: " + Describe(client.GetError(LicenseState.ValidationFailed)));

            Show(window, "Saving the license code", 1);
            string path = Path.Combine(Path.GetTempPath(), "App.Licensing.Example.license");
            // Switching Kind to File makes ProductKey act as the file path for TrySave and
            // TryLoad.
            client.Kind = LicenseKind.File;
            client.ProductKey = path;
            Console.WriteLine("Saved to " + path + ": " + client.TrySave());
            // The second client starts with an empty code, so any code it has after TryLoad came
            // from the file. Comparing LicenseKey with the first client's checks the round trip.
            ActivationClient loaded = new ActivationClient(string.Empty, key);
            loaded.Kind = LicenseKind.File;
            loaded.ProductKey = path;
            Console.WriteLine("Loaded: " + loaded.TryLoad() + ", same code: " + (loaded.LicenseKey == client.LicenseKey) + ", status: " + loaded.Status);

            if (args.Length == 4)
            {
                Show(window, "Asking the licence service", 2);
                // args[2] is the SERVICE_ADDRESS from the usage line and args[3] the
                // ACTIVATION_KEY. The current user name goes along as the user data.
                ActivationClient service = new ActivationClient(string.Empty, key);
                service.Value = args[2];
                Console.WriteLine("Activated: " + service.Activate(args[3], Environment.UserName));
                Console.WriteLine("Service error: " + Describe(service.GetError(LicenseState.ErrorState)));
            }
            Show(window, "Done", Steps);
        }

        private static void Show(Form window, string message, int step)
        {
            // Clearing first keeps exactly one ProgressControl on the form. Refresh repaints at
            // once, because the blocked message loop would not paint otherwise.
            window.Controls.Clear();
            window.Controls.Add(new ProgressControl(message, step, Steps));
            window.Refresh();
        }

        private static string Describe(Exception error)
        {
            // Gives "none" for a null error, otherwise the exception type name and its message.
            return error == null ? "none" : error.GetType().Name + ": " + error.Message;
        }
    }
}
