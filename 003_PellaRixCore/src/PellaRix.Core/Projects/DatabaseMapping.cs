namespace PellaRix.Core.Projects;

/// <summary>
/// Correspondencia entre una base de datos del origen y su nombre en el destino.
/// </summary>
/// <param name="Source">Base de datos del origen.</param>
/// <param name="Target">Nombre en el destino.</param>
/// <remarks>
/// <para>
/// Una copia entre servidores casi nunca es una copia literal: la base se llama distinto, o
/// algún nombre choca con otro que ya existía en el destino.
/// </para>
/// <para>
/// Cálculo puro: no abre proyectos, conexiones ni archivos.
/// </para>
/// </remarks>
public sealed record DatabaseMapping(string Source, string Target);
