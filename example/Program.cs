// The plug-in's part: loads the control into a page at ADDRESS, with the init param culture=CULTURE when given,
// then reads commands until end of input: a visible button's caption clicks it, "Cancel" calls
// ConfigurationControl.Cancel() as the page's script does.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Interop;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example ADDRESS [CULTURE]");
    return 2;
}
var initParams = new Dictionary<string, string>();
if (args.Length > 1) initParams["culture"] = args[1];
SilverlightHost.Load<ConfigBackupRestore.App>(args[0], initParams);
// Page calls can arrive after a command's click has returned, such as when a reply comes in, so
// the control is printed again on each of them.
new Thread(() =>
{
    foreach (var line in SilverlightHost.Said.GetConsumingEnumerable())
        if (line.StartsWith("page: ")) Console.WriteLine("control: " + SilverlightHost.Shown());
}) { IsBackground = true }.Start();

string command;
while ((command = Console.ReadLine()) != null)
{
    if (command == "Cancel") SilverlightHost.Call("ConfigurationControl", "Cancel");
    else SilverlightHost.Click(command);
    Console.WriteLine("control: " + SilverlightHost.Shown());
}
// Raises the application's Exit event on the UI thread.
SilverlightHost.Close();
return 0;
