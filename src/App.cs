/*
 * Runs when Revit starts: it stores the host version and build on Config, loads settings, makes
 * sure the ribbon tab and panel exist, and adds one push button that launches ChatCommand from
 * this assembly. Icons are drawn by IconFactory at 32 and 16 pixels. A failure there is swallowed,
 * so the button still appears without images. Any other failure shows a dialog and reports Failed.
 * Shutdown does nothing.
 */
using System;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTERO.Addin.Services;

namespace SELTERO.Addin
{
    public class App : IExternalApplication
    {
        private const string TabName = "CONNECT TO AI";
        private const string PanelName = "OPEN CHAT";

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // The host version and build are stored on Config before the settings are loaded.
                Config.RevitVersion = app.ControlledApplication.VersionNumber;
                Config.RevitBuild = app.ControlledApplication.VersionBuild;
                Config.Load();
                // Creating a tab whose name already exists throws, so the exception is ignored and
                // the existing tab is used.
                try { app.CreateRibbonTab(TabName); } catch { /* already exists */ }

                RibbonPanel panel = null;
                // Looks for a panel with the same name on the tab and creates one only when none
                // is found, so the panel is never added twice.
                foreach (RibbonPanel p in app.GetRibbonPanels(TabName))
                    if (p.Name == PanelName) { panel = p; break; }
                if (panel == null) panel = app.CreateRibbonPanel(TabName, PanelName);

                string asmPath = Assembly.GetExecutingAssembly().Location;
                ImageSource largeImg = null, smallImg = null;
                try
                {
                    largeImg = IconFactory.Build(32);
                    smallImg = IconFactory.Build(16);
                }
                catch { /* icon optional */ }

                // The button names this assembly's file path and the full class name of the
                // command, which Revit resolves when the button is clicked. Renaming ChatCommand
                // or its namespace without changing this string breaks the button.
                var btn = new PushButtonData(
                    "SELTERO_OpenChat",
                    "TALK TO LIVE MODEL",
                    asmPath,
                    "SELTERO.Addin.Commands.ChatCommand");
                btn.ToolTip = "Chat with the BIM AI agent about the open Revit model.";
                btn.LongDescription =
                    "Opens a chat window that talks to the BIM AI agent. The agent reads (and, in Write mode, edits) the live model via the Revit API. Set your AI API key (or gateway token + base URL) and restart Revit.";
                // The images are set only when IconFactory succeeded; after a swallowed failure
                // the button keeps having no image.
                if (largeImg != null) btn.LargeImage = largeImg;
                if (smallImg != null) btn.Image = smallImg;

                panel.AddItem(btn);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("SELTERO", "Failed to build ribbon:\n" + ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
    }
}
