using System.Collections.Immutable;
using System.Linq;

namespace PellaRix.Core.Projects;


/// <summary>
/// Cola de comparaciones con un máximo de trabajos concurrentes. Con el límite por
/// defecto de 3, lanzar un cuarto hace que espere.
/// </summary>
/// <remarks>
/// <para>
/// Un trabajo ocupa un hueco en cuanto pasa de "en cola" a "corriendo", y el hueco se
/// libera cuando termina: sea con éxito, con error o cancelado. Los tres casos liberan
/// el hueco por igual, y los tres promueven al siguiente; si alguno lo dejara pasar, la
/// cola se quedaría atascada con un hueco libre y trabajos esperando.
/// </para>
/// <para>
/// La cola solo decide el orden y la concurrencia, no lanza nada: el que arranca la
/// herramienta pregunta por los trabajos corriendo y los pasa a en curso. Así el ciclo
/// de vida vive en un sitio, aquí.
/// </para>
/// </remarks>
public sealed class RunQueue : IDisposable
{

    /// <summary>Concurrencia con la que arranca la cola.</summary>
    public const int DefaultLimit = 3;

    /// <summary>
    /// Concurrencia para el trabajo móvil, con un único USB.
    /// </summary>
    /// <remarks>
    /// Todo lo que se lanza con adb contra un mismo USB comparte el canal: una
    /// transferencia en curso bloquea a las demás. Lanzar varios dumps a la vez solo
    /// reparte el canal y el primero en fallar los deja todos sin preparar. Con un
    /// hueco los trabajos van uno tras otro y nunca chocan.
    /// </remarks>
    public const int AndroidLimit = 1;

    // Un teléfono y un ordenador no admiten la misma concurrencia.
    private int _limit;
    private readonly List<RunSlot> _slots = new List<RunSlot>();
    private readonly System.Threading.Lock _gate = new System.Threading.Lock();
    private bool _disposed;

    public RunQueue(int limit = DefaultLimit)
    {
        // A limit of zero would make every TryStart refuse, so queued jobs would never run. The
        // minimum is 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        _limit = limit;
    }

    /// <summary>Cuántos trabajos pueden correr a la vez.</summary>
    /// <remarks>
    /// En mitad de una tanda se puede cambiar y tiene efecto en el siguiente trabajo
    /// que arranque, sin tocar los que ya están corriendo. Así basta con configurar,
    /// en vez de parar y relanzar la cola.
    /// </remarks>
    public int Limit
    {
        get
        {
            lock (_gate) { return _limit; }
        }
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            lock (_gate) { _limit = value; }
        }
    }

    /// <summary>Huecos de la cola, en orden de inscripción. Incluye los ya terminados, para poder verlos.</summary>
    public ImmutableArray<RunSlot> Slots
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads add
        // or remove slots.
        get { lock (_gate) return [.. _slots]; }
    }

    /// <summary>Trabajos en curso, para el contador "En curso".</summary>
    public int RunningCount => Count(RunState.Running);

    /// <summary>Trabajos esperando un hueco, para el contador "En cola".</summary>
    public int QueuedCount => Count(RunState.Queued);

    /// <summary>
    /// Hay algo que hacer: trabajos en cola o en curso.
    /// </summary>
    public bool HasWorkInProgress
    {
        get { lock (_gate) return _slots.Any(slot => slot.IsActive); }
    }

    /// <summary>Inscribe un trabajo en espera. Arranca cuando entre por <see cref="TryStart"/>.</summary>
    public RunSlot Enqueue(string id, string projectName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A null project name is stored as an empty string. Duplicate ids are not rejected here.
        var slot = new RunSlot(id, projectName ?? string.Empty);
        lock (_gate) { _slots.Add(slot); }
        return slot;
    }

    /// <summary>Pasa el trabajo del frente de la cola a corriendo, si queda hueco. El llamador lo lanza después.</summary>
    public bool TryStart(RunSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);

        lock (_gate)
        {
            if (slot.State != RunState.Queued)
            {
                return false;
            }
            // The count and the state change share one lock, so two concurrent calls cannot both
            // take the last free seat. A Limit lowered below the running count refuses new starts
            // until enough jobs finish.
            if (_slots.Count(other => other.State == RunState.Running) >= _limit)
            {
                return false;
            }
            // Orden de inscripción: FIFO. Solo arranca el que está delante de la cola.
            if (_slots.FirstOrDefault(other => other.State == RunState.Queued) != slot)
            {
                return false;
            }
            slot.State = RunState.Running;
            return true;
        }
    }

    /// <summary>
    /// Libera el hueco de un trabajo terminado y devuelve los que ahora toca lanzar, en
    /// orden, sin pasar de los huecos libres.
    /// </summary>
    /// <remarks>
    /// El llamador los pasa él mismo a en curso, con <see cref="TryStart"/>, que es
    /// quien sostiene la garantía de orden y de concurrencia.
    /// </remarks>
    public ImmutableArray<RunSlot> Complete(RunSlot slot, RunState outcome)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (outcome is RunState.Queued or RunState.Running)
        {
            throw new ArgumentOutOfRangeException(nameof(outcome),
                "Un trabajo terminado no puede quedar en cola ni corriendo.");
        }

        lock (_gate)
        {
            slot.State = outcome;

            var running = _slots.Count(other => other.State == RunState.Running);
            // Clamped because Limit may have been lowered mid-batch. With 3 running and the limit
            // set to 1, one completion leaves 2 running, 1 - 2 = -1, so nothing is returned. With
            // limit 3 and 1 still running, the first 2 queued slots come back.
            var freeSeat = Math.Max(0, _limit - running);
            if (freeSeat == 0)
            {
                return ImmutableArray<RunSlot>.Empty;
            }

            // These slots are still Queued. Each one becomes Running only through TryStart.
            return [.. _slots.Where(other => other.State == RunState.Queued)
                .Take(freeSeat)];
        }
    }

    /// <summary>
    /// Cancela un trabajo concreto, buscándolo por la clave estable
    /// <see cref="RunSlot.Id"/>. Vale para uno en cola y para uno corriendo; si ya
    /// terminó no hay nada que cancelar.
    /// </summary>
    /// <remarks>
    /// Es el botón "Cancelar" de cada fila.
    /// </remarks>
    public bool CancelById(string id)
    {
        RunSlot? slot;
        // The match is ordinal and case-sensitive, and the first slot with that id wins.
        lock (_gate) { slot = _slots.FirstOrDefault(other => string.Equals(other.Id, id, StringComparison.Ordinal)); }

        if (slot is null || !slot.IsActive)
        {
            return false;
        }

        slot.Cancel();
        return true;
    }

    /// <summary>Cancela lo que esté en cola o corriendo. Los ya terminados se quedan como están.</summary>
    public void CancelAll()
    {
        // Iterates the Slots copy, so Cancel runs outside the lock and changes to the list do not
        // break the loop.
        foreach (var slot in Slots.Where(slot => slot.IsActive))
        {
            slot.Cancel();
        }
    }

    /// <summary>
    /// Quita de la cola los trabajos ya terminados, sean acertados, fallidos o
    /// cancelados, y devuelve cuántos quitó.
    /// </summary>
    /// <remarks>
    /// Sin esto la lista solo crece durante la sesión, con cada corrida sumándose al
    /// final. Un trabajo todavía con vida no se toca nunca.
    /// </remarks>
    public int ClearFinished()
    {
        lock (_gate)
        {
            // Materialised first because removing from _slots while enumerating the query would
            // throw.
            var finished = _slots.Where(slot => !slot.IsActive).ToList();
            foreach (var slot in finished)
            {
                _slots.Remove(slot);
                // Callers still holding a removed slot now have a disposed one.
                slot.Dispose();
            }
            return finished.Count;
        }
    }

    /// <summary>Estado en una línea: cuántas comparaciones hay en marcha y cuántas esperan.</summary>
    public string Describe()
    {
        lock (_gate)
        {
            var running = _slots.Count(slot => slot.State == RunState.Running);
            var queued = _slots.Count(slot => slot.State == RunState.Queued);

            if (running == 0 && queued == 0)
            {
                return "Sin comparaciones en curso.";
            }
            if (queued == 0)
            {
                return running == 1 ? "1 comparación en curso." : $"{running} comparaciones en curso.";
            }
            // Any waiting job switches to this compact form, even with none running, e.g. "0 en
            // curso, 2 en espera."
            return $"{running} en curso, {queued} en espera.";
        }
    }

    private int Count(RunState state)
    {
        lock (_gate) { return _slots.Count(slot => slot.State == state); }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        lock (_gate)
        {
            // Active slots are disposed as well, not only finished ones.
            foreach (var slot in _slots)
            {
                slot.Dispose();
            }
            _slots.Clear();
        }
    }
}
