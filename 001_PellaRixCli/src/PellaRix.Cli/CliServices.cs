using PellaRix.Automation;
using PellaRix.Data;
using PellaRix.Platform;

namespace PellaRix.Cli;

/// <summary>
/// Servicios de la consola, construidos exactamente igual que los de la aplicación de escritorio: mismas
/// credenciales, misma carpeta de datos, mismo modo de arranque. La consola no guarda nada de cosecha
/// propia, así que usa los mismos datos.
/// </summary>
internal sealed class CliServices
{
    private CliServices(
        IAppPaths paths,
        ISecretStore secrets,
        IPreferenceStore preferences,
        IConnectionRepository connections,
        IProjectRepository projects,
        ISnapshotStore snapshots,
        ProjectExecutor executor)
    {
        Paths = paths;
        Secrets = secrets;
        Preferences = preferences;
        Connections = connections;
        Projects = projects;
        Snapshots = snapshots;
        Executor = executor;
    }

    public IAppPaths Paths { get; }
    public ISecretStore Secrets { get; }
    public IPreferenceStore Preferences { get; }
    public IConnectionRepository Connections { get; }
    public IProjectRepository Projects { get; }
    public ISnapshotStore Snapshots { get; }
    public ProjectExecutor Executor { get; }

    public static CliServices Build()
    {
        var paths = new AppPaths();
        var secrets = FileSecretStore.ForCurrentPlatform(paths);
        var preferences = new PreferenceStore(paths);
        var connections = new ConnectionRepository(paths, secrets);

        var factory = new MySqlConnectionFactory(secrets);
        var reader = new SchemaReader();
        var scripts = new ScriptExecutor();
        var snapshots = new SnapshotStore(paths);
        var projects = new ProjectRepository(paths);

        var mailer = new SmtpEmailSender(preferences, secrets);
        var executor = new ProjectExecutor(
            projects, connections, factory, reader, scripts, snapshots, secrets, paths, mailer);

        return new CliServices(paths, secrets, preferences, connections, projects, snapshots, executor);
    }
}
