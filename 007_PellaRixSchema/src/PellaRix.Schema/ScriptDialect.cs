using PellaRix.Core.Connections;
using PellaRix.Core.Projects;

namespace PellaRix.Schema;

/// <summary>
/// Server-aware access to the DDL generator, so a client asks for scripts without caring which
/// grammar it is writing.
/// </summary>
public static class ScriptDialect
{
    /// <summary>The generator for <paramref name="server"/>'s engine.</summary>
    public static IScriptDialect For(ServerInfo server)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Any engine other than MariaDb, including one not listed, gets the MySQL generator.
        return server.Engine == EngineKind.MariaDb ? new MariaDbDialect(server) : new MySqlDialect(server);
    }

    /// <inheritdoc cref="For(ServerInfo)" />
    public static IScriptDialect For(ServerInfo server, SchemaCompareOptions options)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(options);
        // Same engine choice as above, with the options handed to the generator.
        return server.Engine == EngineKind.MariaDb ? new MariaDbDialect(server, options) : new MySqlDialect(server, options);
    }
}
