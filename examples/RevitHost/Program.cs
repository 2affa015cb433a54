// Does Revit's part: opens a model file in the Revit stand-in, starts the add-in, presses its
// ribbon button and keeps running until Enter. Usage: RevitHost [model.json]
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTERO.Addin;

string model = args.Length > 0 ? args[0] : System.IO.Path.Combine(AppContext.BaseDirectory, "sample_model.json");
var app = new Application();
var uiapp = new UIApplication(app);
uiapp.OpenAndActivateDocument(model);

var ribbon = new UIControlledApplication(new ControlledApplication(app));
Console.WriteLine("OnStartup: " + new App().OnStartup(ribbon));
PushButton button = ribbon.GetRibbonPanels("CONNECT TO AI").SelectMany(p => p.GetItems()).OfType<PushButton>().First();
Console.WriteLine($"Pressing \"{button.ItemText}\" ({button.ClassName})");

var command = (IExternalCommand)System.Reflection.Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
string message = "";
Console.WriteLine("Execute: " + command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));
Console.WriteLine("Running; press Enter to quit.");
Console.ReadLine();
