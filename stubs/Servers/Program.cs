// Starts both stand-in servers on 127.0.0.1: model service (default port 8700) and licence server (8701).
using StandIns;

int modelPort = args.Length > 0 ? int.Parse(args[0]) : 8700;
int licensePort = args.Length > 1 ? int.Parse(args[1]) : 8701;
using var model = new ModelServer(modelPort);
using var license = new LicenseServer(licensePort);
Console.WriteLine("Model service stand-in:  " + model.Url + "  (set DEEPSEEK_BASE_URL to it)");
Console.WriteLine("Licence server stand-in: " + license.Url + "  (set license_server_url in config.json to it)");
Console.WriteLine("Press Enter to stop.");
if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
