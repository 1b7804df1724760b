// Plays the host's part: loads the plug-in, initializes it and starts its export action with the
// hex room data given as the first argument.
using System;
using X3g.Plugin;

var plugin = new Acoustics.PluginMain();
Console.WriteLine("Identifier:  " + plugin.X3gGetGlobalIdentifier());
Console.WriteLine("Name:        " + plugin.X3gGetName());
Console.WriteLine("Vendor:      " + plugin.X3gGetVendor());
Console.WriteLine("Description: " + plugin.X3gGetDescription());
Console.WriteLine("Version:     " + plugin.X3gGetVersion());

bool initialized = plugin.X3gInitialize(AppContext.BaseDirectory);
Console.WriteLine("Initialized: " + (initialized ? "yes" : "no"));
Console.WriteLine("Actions:     " + (X3gActions.RegisteredActions.Count == 0 ? "none" : string.Join(", ", X3gActions.RegisteredActions)));

plugin.X3gAction("x3g::brametra::acoustics::AcousticsExport", args.Length > 0 ? args[0] : "");
