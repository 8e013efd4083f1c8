using System.Text;

namespace PellaRix.Reports;

/// <summary>Escribe un informe a un fichero.</summary>
public static class ReportFile
{
    /// <summary>Crea la carpeta si falta, escribe el informe en UTF-8 y devuelve la ruta completa.</summary>
    public static async Task<string> WriteAsync(string path, Func<TextWriter, Task> writeBody, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(writeBody);
        var fullPath = Path.GetFullPath(path);
        // Creates every missing folder on the path; a folder that already exists is left as is.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Overwrites any existing file. UTF-8 without a BOM matches the page's own charset
        // declaration.
        await using var writer = new StreamWriter(fullPath, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        await writeBody(writer).ConfigureAwait(false);
        // writeBody receives no token, so this flush is where cancellation can still stop the
        // final write. Disposal then closes the file.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return fullPath;
    }
}
