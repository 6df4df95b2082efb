/*
 * Command-line example that opens the registrations file named by the first argument and prints
 * the registration state. It registers the given email, passing the registration key when a third
 * argument supplies one. It then prints the result, the new state and the saved keys, and turns
 * the result into an exit code.
 */
using Microsoft.Extensions.Logging;
using MiroRen;

if (args.Length < 2)
{
    Console.WriteLine("Usage: Registration <registrations file> <email> [registration key]");
    return 2;
}

RegistrationService.ReturnCode result;
using (var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Debug)))
{
    MiroRen.Logger.Setup(loggerFactory.CreateLogger("MiroRen"));

    var service = new RegistrationService(Path.GetFullPath(args[0]), "Registration Example", "1.0");
    Console.WriteLine($"RegistrationInfoAsText: {service.RegistrationInfoAsText}");
    Console.WriteLine($"IsRegistered: {service.IsRegistered}");

    // With a key argument the synchronous overload is called; with only an email the awaited
    // overload is used.
    result = args.Length > 2 ? service.Register(args[1], args[2]) : await service.Register(args[1]);

    Console.WriteLine($"Result: {result}");
    Console.WriteLine($"IsRegistered: {service.IsRegistered}, Email: {service.Email}, ExpiryDate: {service.ExpiryDate:d}");
    var keys = service.GetRegistrationKeyList();
    Console.WriteLine($"Saved keys ({keys.Count}):");
    foreach (var key in keys)
    {
        Console.WriteLine("  " + key);
    }
}
// Exit codes: 2 for too few arguments (returned above), 1 for registrationFail and 0 for any other
// result.
return result == RegistrationService.ReturnCode.registrationFail ? 1 : 0;
