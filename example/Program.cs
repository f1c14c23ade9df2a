using Ixtetor.AIManagement.Example;

// Starts the module as a host does, then runs one command a line from standard input:
// <Service>.<Method> <JSON array of arguments>
using var application = CommandRunner.StartModule(Environment.GetEnvironmentVariable("AIMANAGEMENT_PERMISSIONS"));
var runner = new CommandRunner(application.ServiceProvider);
while (Console.ReadLine() is { } line)
{
    await runner.RunAsync(line, Console.Out);
}
