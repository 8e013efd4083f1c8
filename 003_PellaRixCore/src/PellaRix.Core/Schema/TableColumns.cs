using System;
using System.Collections.Immutable;

namespace PellaRix.Core.Schema;

/// <summary>
/// Una columna.
/// </summary>
public sealed record ColumnDef(
    /// <summary>Nombre.</summary>
    string Name,
    /// <summary>Posición (1-based).</summary>
    int Ordinal,
    /// <summary>Texto canónico de la definición de tipo de la columna, tal como MariaDB lo muestra.</summary>
    string ColumnType,
    /// <summary>Tipo base sin modificadores. Informativo.</summary>
    string DataType = "",
    /// <summary><c>false</c> si lleva <c>NOT NULL</c>.</summary>
    bool IsNullable = true,
    /// <summary>
    /// Valor por defecto. <c>null</c> significa que NO hay expresión <c>DEFAULT</c> en absoluto.
    /// </summary>
    string? Default = null,
    /// <summary>Atributos extra (<c>auto_increment</c>, etc.).</summary>
    string Extra = "",
    /// <summary>Conjunto de caracteres — <c>null</c> si la columna no es textual.</summary>
    string? CharacterSet = null,
    /// <summary>Collation resuelta — <c>null</c> si la columna no es textual.</summary>
    string? Collation = null,
    /// <summary>Comentario.</summary>
    string Comment = "",
    /// <summary>Expresión de una columna generada.</summary>
    string GenerationExpression = "",
    /// <summary>Tipo de columna generada.</summary>
    GeneratedKind Generated = GeneratedKind.None,
    /// <summary>Columna invisible.</summary>
    bool IsInvisible = false)
{
    /// <summary>Lleva AUTO_INCREMENT.</summary>
    public bool IsAutoIncrement => Extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tiene <c>ON UPDATE</c> (<c>ON UPDATE CURRENT_TIMESTAMP</c> u otro).</summary>
    public bool HasOnUpdate => Extra.Contains("on update", StringComparison.OrdinalIgnoreCase);

    /// <summary>Columna generada.</summary>
    public bool IsGenerated => Generated is not GeneratedKind.None;

    /// <summary>Columna textual, con conjunto de caracteres propio.</summary>
    public bool IsTextual => !string.IsNullOrEmpty(CharacterSet);
}

/// <summary>Una columna <i>dentro</i> de un índice.</summary>
public sealed record IndexColumn(
    /// <summary>Nombre de la columna, o <c>null</c> si la columna del índice es una expresión.</summary>
    string? Name,
    /// <summary>Posición dentro del índice (1-based).</summary>
    int Ordinal,
    /// <summary>Bytes indexados. <c>null</c> indexa la columna completa.</summary>
    int? PrefixLength = null,
    /// <summary><c>true</c> para orden descendente.</summary>
    bool Descending = false,
    /// <summary>Expresión del índice funcional — vacía si es una columna.</summary>
    string Expression = "");
