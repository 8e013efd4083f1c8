/*
 * Drives OutputPathResolver.Resolve through each branch: absolute names, names that carry folders,
 * no project, command line, and the interface's reserved subfolders. Most tests inject
 * folderExists so the result does not depend on the disk. The tests that omit it use
 * Directory.Exists on the relative path proyecto/ventas.
 */
using PellaRix.Core.Projects;

// ¿Dónde cae el fichero de salida? Según por dónde venga la orden: la
// línea de comandos es obediente, el botón busca carpetas reservadas.
namespace PellaRix.Core.Tests;

public sealed class OutputPathResolverTests
{
    [Fact]
    public void The_name_alone_follows_the_project_folder()
    {
        string project = Path.Combine("proyecto", "ventas");

        string resolved = OutputPathResolver.Resolve(
            "salida.oms", OutputKind.Script, project, "C:/defecto");

        // With the real disk and no proyecto/ventas/scripts folder, ChooseFolder returns the
        // project. If the project itself is not found either, the fallback sets the project again,
        // so the result is proyecto/ventas/salida.oms.
        Assert.Equal(Path.Combine(project, "salida.oms"), resolved);
    }

    [Fact]
    public void A_missing_folder_is_not_invented()
    {
        string project = Path.Combine("proyecto", "ventas");

        string resolved = OutputPathResolver.Resolve(
            "salida.oms", OutputKind.Script, project, "C:/defecto");

        // The same call is checked only by its directory part. A reserved folder that is not found
        // is not added, and Resolve never creates one.
        Assert.Equal(project, Path.GetDirectoryName(resolved));
    }

    [Theory]
    [InlineData(OutputKind.Report, "reports")]
    [InlineData(OutputKind.Script, "scripts")]
    [InlineData(OutputKind.Temp, "temp")]
    public void A_kind_guess_uses_the_matching_subfolder(OutputKind kind, string subfolder)
    {
        string project = Path.Combine("proyecto", "ventas");

        string resolved = OutputPathResolver.Resolve(
            "salida.out", kind, project, "C:/defecto",
            folderExists: folder => folder == Path.Combine(project, subfolder));

        Assert.Equal(Path.Combine(project, subfolder), Path.GetDirectoryName(resolved));
    }

    [Fact]
    public void A_guess_prefers_an_existing_subfolder_over_the_project_root()
    {
        string project = Path.Combine("proyecto", "ventas");
        string reports = Path.Combine(project, "reports");

        string resolved = OutputPathResolver.Resolve(
            "salida.out", OutputKind.Report, project, "C:/defecto",
            folderExists: folder => folder == reports || folder == project);

        Assert.StartsWith(reports, resolved);
    }

    [Fact]
    public void A_command_line_name_stays_with_the_project_not_a_subfolder()
    {
        string project = Path.Combine("proyecto", "ventas");
        // Because every folder exists, any difference between the two calls comes only from
        // fromCommandLine.
        static bool everythingExists(string folder) => true;

        string comando = OutputPathResolver.Resolve(
            "salida.out", OutputKind.Report, project, "C:/defecto",
            fromCommandLine: true, folderExists: everythingExists);
        string boton = OutputPathResolver.Resolve(
            "salida.out", OutputKind.Report, project, "C:/defecto",
            fromCommandLine: false, folderExists: everythingExists);

        Assert.StartsWith(Path.Combine(project, "reports"), boton);
        // With fromCommandLine, ChooseFolder returns the project before the reserved subfolder is
        // considered.
        Assert.Equal(Path.Combine(project, "salida.out"), comando);
    }

    [Fact]
    public void Without_a_project_the_default_folder_is_used()
    {
        string resolved = OutputPathResolver.Resolve(
            "salida.oms", OutputKind.Script, null, "C:/defecto");

        // A null project selects the default folder. The fallback to the project needs a non-blank
        // project, so the default folder is kept even when it does not exist.
        Assert.Equal(Path.Combine("C:/defecto", "salida.oms"), resolved);
    }

    [Fact]
    public void An_absolute_name_is_left_alone()
    {
        // GetFullPath gives a path starting with "/" on Unix and a drive letter plus backslash on
        // Windows. IsAbsolute accepts both, so Resolve returns the name unchanged.
        string absolute = Path.GetFullPath(Path.Combine("otro", "sitio", "salida.oms"));

        string resolved = OutputPathResolver.Resolve(
            absolute, OutputKind.Script, "C:/proyecto", "C:/defecto");

        Assert.Equal(absolute, resolved);
    }

    [Fact]
    public void A_name_with_folders_keeps_its_own_folders_on_top_of_the_project()
    {
        string project = Path.Combine("proyecto", "ventas");

        // The "/" makes the name a foldered one, so the reserved subfolder is skipped. Normalize
        // swaps the slash for the system separator, which makes the result equal Path.Combine with
        // separate parts on any platform.
        string resolved = OutputPathResolver.Resolve(
            "informes/mensual.txt", OutputKind.Report, project, "C:/defecto");

        Assert.Equal(
            Path.Combine(project, "informes", "mensual.txt"),
            resolved);
    }

    [Fact]
    public void Folders_are_recognised_with_either_slash()
    {
        Assert.True(OutputPathResolver.ContainsSeparator("informes/mensual.txt"));
        Assert.True(OutputPathResolver.ContainsSeparator(@"informes\mensual.txt"));
        Assert.False(OutputPathResolver.ContainsSeparator("mensual.txt"));
    }

    [Fact]
    public void Absolute_paths_are_recognised_on_every_platform()
    {
        Assert.True(OutputPathResolver.IsAbsolute("/raiz/sitio.txt"));
        // A leading backslash is enough, which covers network paths.
        Assert.True(OutputPathResolver.IsAbsolute(@"\\servidor\carpeta\sitio.txt"));
        Assert.True(OutputPathResolver.IsAbsolute("C:/proyecto/sitio.txt"));
        Assert.True(OutputPathResolver.IsAbsolute(@"d:\proyecto\sitio.txt"));
        Assert.False(OutputPathResolver.IsAbsolute("carpeta/sitio.txt"));
        // The letter and colon match, but the third character is "s" rather than a slash, so the
        // name is relative.
        Assert.False(OutputPathResolver.IsAbsolute("c:sitio.txt"));
    }

    [Theory]
    [InlineData(OutputKind.Report, "reports")]
    [InlineData(OutputKind.Script, "scripts")]
    [InlineData(OutputKind.Temp, "temp")]
    [InlineData(OutputKind.Snapshot, "snapshots")]
    public void Each_kind_has_a_reserved_subfolder(OutputKind kind, string expected)
    {
        Assert.Equal(expected, OutputPathResolver.SubfolderFor(kind));
    }
}
