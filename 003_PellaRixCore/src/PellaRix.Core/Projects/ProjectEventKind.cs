namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Eventos nombrados que un proyecto de lotes puede asociar a su salida.
/// </summary>
public enum ProjectEventKind
{
    /// <summary>Mostrar el script generado.</summary>
    ShowScript,

    /// <summary>Guardar el script a un fichero.</summary>
    SaveScript,

    /// <summary>Ejecutar el script contra el destino.</summary>
    RunScript,

    /// <summary>Generar un informe.</summary>
    GenerateReport,

    /// <summary>Enviar un mensaje de correo.</summary>
    SendEmail,

    /// <summary>Lanzar otro proyecto tras terminar la comparación.</summary>
    RunProjectAfterCompare,

    /// <summary>Lanzar otro proyecto tras ejecutar el script.</summary>
    RunProjectAfterScript,

    /// <summary>Guardar una instantánea.</summary>
    SaveSnapshot,

    /// <summary>Ejecutar un fichero SQL directamente en el destino.</summary>
    RunSqlFile,

    /// <summary>Cerrar la solapa del proyecto.</summary>
    CloseTab,

    /// <summary>Cerrar la aplicación.</summary>
    CloseApplication,
}
