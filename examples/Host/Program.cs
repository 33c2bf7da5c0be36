/*
 * Console entry point: prints the loaded registrations, then runs each non-blank line of standard
 * input as a host command until input ends. A wrong argument count exits with code 2.
 */
using System;
using Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host <data folder>   (commands on standard input)");
    return 2;
}
var host = new PluginHost(args[0]);
foreach (var line in host.Registrations())
    Console.WriteLine(line);
string command;
while ((command = Console.ReadLine()) != null)
{
    if (!string.IsNullOrWhiteSpace(command))
        Console.WriteLine(host.Execute(command));
}
return 0;
