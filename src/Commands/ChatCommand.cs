/*
 * Opens the chat window for the active document, but first passes a trial and license gate. When
 * TrialService reports a problem, LicenseWindow is shown and its choice is acted on: activate a
 * key, or open the subscription or billing page. Every path through the gate then ends Cancelled.
 * Otherwise one static window is reused, or a new STA thread builds ChatWindow, shows it and pumps
 * its own dispatcher until the window closes. Revit's thread waits until that reference is set
 * before returning.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTERO.Addin.Services;
using SELTERO.Addin.Ui;

namespace SELTERO.Addin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ChatCommand : IExternalCommand
    {
        /// <summary>
        /// Shared between Revit's thread and the window's thread. It is set on the window thread
        /// and cleared there when the window closes.
        /// </summary>
        private static ChatWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                TaskDialog.Show("SELTERO", "No active Revit document. Open a model and try again.");
                return Result.Cancelled;
            }

            // ---- trial / license gate ----
            string gate = TrialService.CheckTrial();

            // A non-null gate is the message that explains why use is blocked. It is shown to the
            // user together with the machine ID.
            if (gate != null)
            {
                // A direct license key starts with "SELTERO-"
                var _cfg2 = Config.Load();
                // The key counts as a direct key only when it starts with the "SELTERO-" prefix;
                // the flag is passed to LicenseWindow.
                bool isDirectKey = !string.IsNullOrEmpty(_cfg2.LicenseKey) && _cfg2.LicenseKey.StartsWith("SELTERO-");
                var dlg = new LicenseWindow(gate + "\n\nMachine ID: " + TrialService.GetMachineIdPublic(), false, isDirectKey);
                // With WindowOwned set, Revit's main window becomes the dialog's owner.
                if (Config.Load().WindowOwned)
                    new System.Windows.Interop.WindowInteropHelper(dlg).Owner = commandData.Application.MainWindowHandle;
                dlg.ShowDialog();
                if (dlg.Result == LicenseWindow.LicenseAction.Activate)
                {
                    string actErr = TrialService.Activate(dlg.ActivationKey);
                    if (actErr != null)
                    {
                        TaskDialog.Show("BIM-AI", "Activation failed:\n" + actErr);
                        return Result.Cancelled;
                    }
                }
                else if (dlg.Result == LicenseWindow.LicenseAction.Subscribe)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.product-site.example") { UseShellExecute = true });
                }
                else if (dlg.Result == LicenseWindow.LicenseAction.CancelSubscription)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://billing.stripe.com/p/login/YOUR_PORTAL_ID") { UseShellExecute = true });
                }
                // Cancelled is returned even after a successful activation, so the user has to run
                // the command again to reach the chat.
                return Result.Cancelled;
            }
            // ----------------------------------------------------------------

            // Reuse an existing window if one is already open.
            if (_window != null)
            {
                // If the stored window can no longer be reached, the exception clears the
                // reference and a new window is created below.
                try
                {
                    var window = _window;
                    // Activate must run on the thread that owns the window. From Revit's thread
                    // the call is queued through that window's Dispatcher instead.
                    if (window.Dispatcher.CheckAccess()) window.Activate();
                    else window.Dispatcher.BeginInvoke((Action)(() => window.Activate()));
                    return Result.Succeeded;
                }
                catch
                {
                    _window = null;
                }
            }

            var cfg = Config.Load();
            // ProcessRenderMode applies to the whole process and is set before the window is
            // created.
            if (cfg.SoftwareRender)
                System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            // Run the WPF window on its own STA thread with its own Dispatcher.
            var api = new RevitApiHandler();

            var t = new Thread(() =>
            {
                // The window is constructed on the new thread, so it belongs to that thread's
                // Dispatcher; uidoc, the document and the handler are captured from the command.
                _window = new ChatWindow(uidoc, uidoc.Document, api);
                _window.Closed += (s, e) =>
                {
                    _window = null;
                    // Shutting down this thread's dispatcher ends Dispatcher.Run below, which lets
                    // the thread exit.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                };
                if (cfg.WindowOwned)
                {
                    var helper = new WindowInteropHelper(_window);
                    helper.Owner = commandData.Application.MainWindowHandle;
                }
                _window.Show();
                // Blocks this thread and pumps window messages until InvokeShutdown is called from
                // Closed.
                System.Windows.Threading.Dispatcher.Run();
            });
            // WPF windows need an STA thread. As a background thread it does not keep the process
            // alive on exit.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // A second click reuses this window only once the thread has set _window.
            while (_window == null && t.IsAlive) Thread.Sleep(10);

            return Result.Succeeded;
        }
    }
}
