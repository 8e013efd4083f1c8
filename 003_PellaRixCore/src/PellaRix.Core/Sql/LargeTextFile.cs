using System.Collections.Immutable;
using System.Text;

namespace PellaRix.Core.Sql;

/// <summary>
///     Acceso de un archivo enorme por líneas, sin cargarlo nunca entero: se guarda dónde empieza
///     cada línea N y «dónde está la línea N» tarda lo mismo para N=1 que para N=500.000.000.
///     Por qué no LAG/LEAD en SQL: un export grande es un archivo de texto que se abre a través de un
///     motor, y meterlo en MySQL para navegarlo llevaría lo mismo pero con un tablespace montado
///     alrededor. Es una herramienta de lectura (grep + wc + tail), así que lleva las tres cosas.
///
///     Por qué solo UTF-8: soportar varias codificaciones complicaba el recuento de bytes y el salto
///     a un offset sin que hubiese un caso de uso: MySQL mismo guarda y lee con la conexión en UTF-8.
/// </summary>
public sealed class LargeTextFile : IDisposable
{
    /// <summary>Cada cuántas líneas se guarda el offset. Más fino gasta memoria; más grueso obliga a leer más para llegar a una línea.</summary>
    public const int IndexInterval = 100;

    private readonly Encoding _encoding;
    private readonly FileStream _stream;

    // Un offset cada IndexInterval líneas: _offsets[k] es el byte donde empieza la línea k*IndexInterval+1.
    // La línea N empieza en _offsets[(N-1)/IndexInterval] + las líneas que faltan hasta N.
    private readonly ImmutableArray<long> _offsets;

    private LargeTextFile(
        FileStream stream, Encoding encoding, ImmutableArray<long> offsets, long lineCount, long sizeBytes)
    {
        _stream = stream;
        _encoding = encoding;
        _offsets = offsets;
        LineCount = lineCount;
        SizeBytes = sizeBytes;
    }

    /// <summary>Total de líneas. Tarda lo que tarda <see cref="OpenAsync"/>, que es leer el archivo entero una vez.</summary>
    public long LineCount { get; }
    public long SizeBytes { get; }
    public string Path => _stream.Name;

    /// <summary>
    ///     Indexa el archivo de una pasada. Es O(tamaño) y no se puede evitar: donde empieza la línea
    ///     N solo se sabe habiendo leído las N-1 anteriores. Lo único que se hace es no guardar nada
    ///     por cada línea, que es lo que haría un offset por línea y no cabría en memoria con un archivo de 50 GB.
    /// </summary>
    public static async Task<LargeTextFile> OpenAsync(
        string path, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // FileShare.ReadWrite lets the file be opened even while another process still holds it
        // for writing. Those later writes are not in the index.
        var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, useAsync: true);

        try
        {
            var offsets = ImmutableArray.CreateBuilder<long>();
            offsets.Add(0);

            var buffer = new byte[1 << 16];
            long position = 0;
            long lines = 0;
            byte lastByte = 0;

            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);

                if (read <= 0)
                {
                    break;
                }

                for (var i = 0; i < read; i++)
                {
                    if (buffer[i] == (byte)'\n' && ++lines % IndexInterval == 0)
                    {
                        offsets.Add(position + i + 1);
                    }
                }

                // read is at least 1 here, so this is the last byte seen so far. After the loop it
                // tells whether the file ended without a newline.
                lastByte = buffer[read - 1];
                position += read;
                progress?.Report(position);
            }

            // Un archivo puede no acabar en salto de línea; eso cuenta una línea más.
            if (position > 0 && lastByte != (byte)'\n')
            {
                lines++;
            }

            // Counting raw '\n' bytes is exact in UTF-8, because 0x0A never appears inside a
            // multi-byte sequence.
            return new LargeTextFile(stream, Encoding.UTF8, offsets.ToImmutable(), lines, position);
        }
        catch
        {
            // This covers cancellation too. On success the stream belongs to the new instance,
            // which disposes it.
            await stream.DisposeAsync().ConfigureAwait(false);

            throw;
        }
    }

    /// <summary>
    ///     Lee un bloque de líneas a partir de <paramref name="firstLine"/> (1 = la primera).
    ///     Eso es lo que le da a la tabla su paginación: pedir la línea 499.999.001 no implica leer
    ///     lo de antes, que es lo que sí haría un <c>ReadLines</c> hasta esa posición.
    /// </summary>
    public async Task<ImmutableArray<string>> ReadLinesAsync(
        long firstLine, int count, CancellationToken cancellationToken = default)
    {
        // count must be at least 1. A firstLine below 1 is clamped to the first line instead of
        // rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);

        if (firstLine < 1)
        {
            firstLine = 1;
        }

        if (firstLine > LineCount)
        {
            return [];
        }

        var block = (int)Math.Min((firstLine - 1) / IndexInterval, _offsets.Length - 1);
        var skip = firstLine - 1 - block * (long)IndexInterval; // líneas que faltan desde el offset guardado hasta la pedida

        // The reader is created after the seek and is new on every call. Its buffer then starts at
        // this offset and holds nothing left over from an earlier read.
        _stream.Seek(_offsets[block], SeekOrigin.Begin);

        // leaveOpen: el FileStream es de esta clase y se libera con su Dispose(), no con el del reader.
        using var reader = new StreamReader(_stream, _encoding, false, 1 << 16, leaveOpen: true);

        for (long skipped = 0; skipped < skip; skipped++)
        {
            // If the file runs out before the requested line, the result is empty rather than
            // partial.
            if (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                return [];
            }
        }

        // The capacity is only a hint. A block near the end of the file returns fewer than count
        // lines.
        var lines = ImmutableArray.CreateBuilder<string>(count);

        for (var i = 0; i < count; i++)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);

            if (line is null)
            {
                break;
            }

            lines.Add(line);
        }

        return lines.ToImmutable();
    }

    /// <summary>
    ///     Líneas que contienen <paramref name="needle"/>, sin importar mayúsculas, desde la línea
    ///     dada. Equivale a <c>grep -in</c>, que es para lo que se trae un texto de 40 GB a mano.
    /// </summary>
    public async Task<ImmutableArray<long>> FindAsync(
        string needle, long fromLine = 1, int maxResults = 500, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(needle);

        var matches = ImmutableArray.CreateBuilder<long>();

        // The clamp keeps the index inside _offsets when fromLine is past the end. The reader then
        // runs to EOF and finds nothing.
        var block = (int)Math.Min(Math.Max(fromLine - 1, 0) / IndexInterval, _offsets.Length - 1);
        var current = block * (long)IndexInterval + 1;

        _stream.Seek(_offsets[block], SeekOrigin.Begin);

        // leaveOpen: el FileStream es de esta clase y se libera con su Dispose(), no con el del reader.
        using var reader = new StreamReader(_stream, _encoding, false, 1 << 16, leaveOpen: true);

        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (current >= fromLine && line.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(current);

                // Stops at maxResults, so the rest of a huge file is not scanned once the page is
                // full.
                if (matches.Count >= maxResults)
                {
                    break;
                }
            }

            current++;
        }

        return matches.ToImmutable();
    }

    public void Dispose() => _stream.Dispose();
}
