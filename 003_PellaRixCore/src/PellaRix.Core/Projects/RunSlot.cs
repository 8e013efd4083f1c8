namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Un trabajo de la <see cref="RunQueue"/>. Cancelarlo en cola lo deja cancelado sin arrancar;
/// corriendo, cancela su <see cref="Token"/> y la cola lo da por terminado cuando su dueño lo complete.
/// </summary>
public sealed class RunSlot(string id, string projectName) : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>Clave estable del trabajo.</summary>
    public string Id { get; } = id;

    /// <summary>Proyecto que ejecuta, para mostrar.</summary>
    public string ProjectName { get; } = projectName;

    /// <summary>Estado del trabajo; lo cambia la cola.</summary>
    public RunState State { get; internal set; } = RunState.Queued;

    /// <summary>En cola o corriendo.</summary>
    public bool IsActive => State is RunState.Queued or RunState.Running;

    /// <summary>Lo que el trabajo en curso observa para pararse.</summary>
    public CancellationToken Token => _cancellation.Token;

    /// <summary>Cancela el trabajo: en cola queda cancelado; corriendo, se le pide que pare.</summary>
    public void Cancel()
    {
        if (State == RunState.Queued)
        {
            State = RunState.Cancelled;
        }

        _cancellation.Cancel();
    }

    public void Dispose() => _cancellation.Dispose();
}
