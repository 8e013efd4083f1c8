namespace PellaRix.Cli;

/// <summary>Los códigos de salida de la consola.</summary>
internal static class CliExitCodes
{
    /// <summary>Sin diferencias, o la orden terminó bien.</summary>
    public const int Success = 0;

    /// <summary>Hay diferencias.</summary>
    public const int Differences = 1;

    /// <summary>Error: la orden está mal, o el proyecto no se pudo ejecutar.</summary>
    public const int Failed = 2;

    /// <summary>El script no se pudo aplicar al destino.</summary>
    public const int ApplyFailed = 3;
}
