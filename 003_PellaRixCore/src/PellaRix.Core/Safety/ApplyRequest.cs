using System.Collections.Immutable;
using PellaRix.Core.Projects;

namespace PellaRix.Core.Safety;

/// <summary>
/// Lo que se pregunta antes de aplicar un guion a una base.
/// </summary>
/// <remarks>
/// <para>
/// Aplicar altera <i>esquema</i> y, con un origen, <i>también aporta filas</i>. Por eso aquí
/// no se confirma solo la pérdida sino todo lo que cambia.
/// </para>
/// <para>
/// La distinción es producción y no producción, y depende de la base <i>destino</i>.
/// </para>
/// <para>
/// En producción no basta con anunciar: hay que escribir el nombre de la base. Es el único
/// gesto que no se hace sin querer.
/// </para>
/// <para>
/// Cálculo puro. Ni GUI, ni acceso a base de datos, ni a disco.
/// </para>
/// </remarks>
public sealed record ApplyRequest(
    string Server,
    string Database,
    string Engine,
    string User,
    int Steps,
    int DestructiveSteps,
    bool IsProduction,
    ApplyKind Kind = ApplyKind.Schema,
    RuntimePlatform Platform = RuntimePlatform.Desktop,
    bool TargetIsSnapshot = false)
{
    /// <summary>En producción hay que escribir el nombre de la base para continuar.</summary>
    public bool RequiresTypedDatabaseName => IsProduction;

    /// <summary>Hay pasos que descartan información, no solo la crean.</summary>
    public bool HasDestructiveChanges => DestructiveSteps > 0;

    /// <summary>Título del aviso.</summary>
    public string Headline => Kind == ApplyKind.Schema
        ? "Aplicar " + Steps + " cambio(s) de estructura a «" + Database + "»"
        : "Sincronizar " + Steps + " sentencia(s) de datos en «" + Database + "»";

    /// <summary>Destino del cambio.</summary>
    public string TargetLine => User + "@" + Server + "/" + Database + " · " + Engine;

    /// <summary>Cómo se deshace si algo falla a mitad.</summary>
    public string RollbackNote => Kind == ApplyKind.Schema
        ? "Los cambios de estructura hacen «commit» implícito: no se pueden deshacer con ROLLBACK. La red de seguridad es el snapshot del destino."
        : "El script de datos va dentro de una transacción: si un paso falla, no se confirma nada de lo anterior.";

    /// <summary>Consecuencia concreta de los pasos que borran.</summary>
    public string DestructiveWarning => DestructiveSteps switch
    {
        0 => string.Empty,
        1 => "1 de los pasos puede perder datos.",
        _ => DestructiveSteps + " de los pasos pueden perder datos.",
    };
}

/// <summary>Decide si el guion puede lanzarse.</summary>
public static class ApplyGuard
{
    /// <summary>Motivos para no aplicar: vacía si se puede.</summary>
    /// <param name="request">Aplicación pedida.</param>
    public static ImmutableArray<string> Blockers(ApplyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Every blocker is collected rather than stopping at the first, so callers can list them
        // all.
        ImmutableArray<string>.Builder blockers = ImmutableArray.CreateBuilder<string>();

        // En Android no se aplican cambios; quien llame a mano también verá por qué no.
        if (request.Platform == RuntimePlatform.Android)
        {
            blockers.Add("En Android el producto no aplica cambios: guarde o comparta el script y aplíquelo desde el escritorio.");
        }

        if (request.TargetIsSnapshot)
        {
            blockers.Add("El destino es un snapshot: es un archivo, no una base de datos.");
        }

        // Zero and negative step counts are both treated as nothing to apply.
        if (request.Steps <= 0)
        {
            blockers.Add("No hay nada que aplicar.");
        }

        if (string.IsNullOrWhiteSpace(request.Server)
            || string.IsNullOrWhiteSpace(request.Database))
        {
            blockers.Add("El destino no está configurado.");
        }

        return blockers.ToImmutable();
    }

    /// <summary>Si la pregunta puede hacerse al operario.</summary>
    public static bool CanAsk(ApplyRequest request)
    {
        return Blockers(request).IsEmpty;
    }

    /// <summary>
    /// Si lo que se ha tecleado basta.
    /// </summary>
    /// <param name="request">Aplicación pedida.</param>
    /// <param name="typedDatabaseName">Lo que se ha escrito.</param>
    /// <returns>
    /// <see langword="true"/> cuando no es producción, o cuando coincide letra a letra con la
    /// base. El cotejo no baja mayúsculas: <c>Prod</c> y <c>prod</c> son bases distintas y el
    /// gesto tiene que servir para distinguirlas.
    /// </returns>
    public static bool Accepts(ApplyRequest request, string? typedDatabaseName)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Blockers are checked before the typed name, so a correct name can never override
        // Android, a snapshot target, zero steps or a missing destination.
        if (!CanAsk(request))
        {
            return false;
        }

        // Outside production any text is accepted, including null.
        if (!request.RequiresTypedDatabaseName)
        {
            return true;
        }

        // Both sides are trimmed, but letters must match exactly. Typing " Prod " against "Prod"
        // passes, while "prod" does not. A null entry becomes empty and never matches, because the
        // blockers already ensure the database name is not blank.
        return string.Equals(
            (typedDatabaseName ?? string.Empty).Trim(),
            request.Database.Trim(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Si el sentenciado borra algo que ya está, no crea.
    /// </summary>
    /// <remarks>
    /// Para decidir el texto de la pregunta, no para decidir si se aplica: se aplica igual, lo
    /// que cambia es lo que se le dice al operario. Leer la primera palabra no compila el SQL;
    /// aceptar algo que no sea un script solo cambia el aviso, no lo que se ejecuta.
    /// </remarks>
    public static bool LooksDestructive(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return false;
        }

        string head = sql.TrimStart();
        // Leading line comments starting with "--" or "#" are skipped, so a script that opens with
        // a header is judged by its first statement. For example, "-- header\n  drop table t"
        // counts as destructive.
        while (head.StartsWith("--", StringComparison.Ordinal) || head.StartsWith('#'))
        {
            int newline = head.IndexOf('\n', StringComparison.Ordinal);
            if (newline < 0)
            {
                // A comment with no newline after it means the whole text is comment, so there is
                // no statement to warn about.
                return false;
            }

            // Trimming again after each comment line keeps blank lines and indentation between
            // comments from hiding the keyword.
            head = head[(newline + 1)..].TrimStart();
        }

        return head.StartsWith("DROP", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase)
            || head.StartsWith("REVOKE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Por qué no se aplica, ya con una frase para leer.
    /// </summary>
    /// <param name="request">Aplicación pedida.</param>
    /// <param name="typedDatabaseName">Lo que se ha escrito.</param>
    /// <remarks>
    /// Para el mensaje del boton, no para decidir: decidir sigue siendo de
    /// <see cref="CanAsk"/> y de <see cref="Accepts"/>, y esto los reutiliza.
    /// </remarks>
    public static string MissingConfirmation(
        ApplyRequest request,
        string? typedDatabaseName)
    {
        ArgumentNullException.ThrowIfNull(request);

        ImmutableArray<string> blockers = Blockers(request);
        if (!blockers.IsEmpty)
        {
            // Only the first blocker is shown, so the order of the checks in Blockers decides
            // which one the operator reads. Android comes first.
            return blockers[0];
        }

        if (!Accepts(request, typedDatabaseName))
        {
            // This is reached only in production, because outside it Accepts returns true once
            // there are no blockers.
            return "Escriba «" + request.Database + "» para confirmar que aplica a una base de producción.";
        }

        // An empty string means nothing is missing.
        return string.Empty;
    }
}
