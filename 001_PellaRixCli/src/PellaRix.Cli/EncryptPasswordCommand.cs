using System.CommandLine;
using System.Text;
using PellaRix.Automation;
using PellaRix.Platform;

namespace PellaRix.Cli;

/// <summary>
/// Cifra una contraseña para usarla en la línea de comandos, de forma que no quede en claro en el
/// historial ni en el «Ejecutar una orden» de las tareas programadas. La contraseña se recibe por la
/// entrada estándar, no como argumento: un argumento se vería en <c>ps</c> y quedaría registrado por el
/// intérprete de órdenes.
///
/// El cifrado queda ligado a quien lo emite (en Windows, al usuario de Windows; en macOS y Linux, a esta
/// cuenta y un secreto propio de este equipo), así que el texto resultante no tiene valor en otra
/// máquina.
/// </summary>
internal static class EncryptPasswordCommand
{
    public static Command Build()
    {
        var command = new Command(
            "encrypt-password",
            "Cifra una contraseña para usarla en la línea de comandos con el prefijo «!». La contraseña " +
            "se lee de la entrada estándar; el cifrado queda ligado a este usuario y a este equipo.");
        command.SetAction(_ => Execute());
        return command;
    }

    private static int Execute()
    {
        CliServices services;
        try
        {
            services = CliServices.Build();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("No se pudo abrir la carpeta de datos del producto: " + ex.Message);
            return CliExitCodes.Failed;
        }

        if (!Console.IsInputRedirected)
            Console.Error.Write("Contraseña: ");

        var secret = ReadSecret();
        if (string.IsNullOrEmpty(secret))
        {
            Console.Error.WriteLine("No se leyó ninguna contraseña.");
            return CliExitCodes.Failed;
        }

        var protector = CommandLinePassword.ProtectorFor(services.Paths);
        var cipher = CommandLinePassword.Encrypt(protector, secret);
        Console.WriteLine(cipher);

        Console.Error.WriteLine();
        Console.Error.WriteLine($"Protección: {protector.Description}. Solo se puede descifrar con esta " +
                                "cuenta en este equipo.");
        Console.Error.WriteLine("Úsela tal cual, con el «!» incluido, en --source-password o --target-password.");
        return CliExitCodes.Success;
    }

    private static string? ReadSecret()
    {
        if (Console.IsInputRedirected)
            return Console.ReadLine();

        var buffer = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.Error.WriteLine();
                break;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (buffer.Length > 0)
                    buffer.Length--;
                continue;
            }

            if (!char.IsControl(key.KeyChar))
                buffer.Append(key.KeyChar);
        }

        return buffer.ToString();
    }
}
