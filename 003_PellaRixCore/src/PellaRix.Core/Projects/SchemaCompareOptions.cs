namespace PellaRix.Core.Projects;

/// <summary>
/// Lo que se ignora o no al comparar dos esquemas, y cómo se escribe el script de
/// sincronización. Son ajustes de esta herramienta, no de MySQL ni de MariaDB.
/// </summary>
public sealed record SchemaCompareOptions
{
    // === Diferencias que no existen o que no importan ===

    /// <summary>
    /// El AUTO_INCREMENT=N lo escribe el servidor y avanza en cada inserción. Comparar
    /// ese dato solo mostraría como diferencia lo que cada prueba en las dos bases añade.
    /// </summary>
    public bool IgnoreAutoIncrementCounter { get; init; } = true;

    /// <summary>
    /// Una vista o rutina guarda el usuario que la creó, y casi nunca es el mismo en
    /// desarrollo y en producción. No es información de esquema.
    /// </summary>
    public bool IgnoreDefiner { get; init; } = true;

    /// <summary>
    /// MySQL 8.0.19 dejó de mostrar el ancho entre paréntesis en los enteros;
    /// MariaDB sigue mostrándolo. Una columna INT vale lo mismo en las dos, pero
    /// su definición no coincide.
    /// </summary>
    public bool IgnoreIntegerDisplayWidth { get; init; } = true;

    /// <summary>
    /// Los COMMENT no cambian nada del objeto. Aquí solo se decide si entran en la
    /// comparación; por omisión sí entran.
    /// </summary>
    public bool IgnoreComments { get; init; } = false;

    /// <summary>
    /// Espacios, tabulaciones y finales de línea no son diferencias de esquema. Afecta
    /// sobre todo al cuerpo de vistas, rutinas y triggers.
    /// </summary>
    public bool IgnoreWhitespace { get; init; } = true;

    /// <summary>
    /// En las definiciones, <c>select</c> y <c>SELECT</c> son lo mismo y no debe verse
    /// como diferencia.
    /// </summary>
    public bool IgnoreKeywordCase { get; init; } = true;

    // === Diferencias que salen de entornos distintos ===

    /// <summary>
    /// El orden de declaración de las columnas importa de verdad: cambia <c>SELECT *</c>
    /// y los <c>INSERT</c> sin lista de columnas. Por omisión NO se ignora.
    /// </summary>
    public bool IgnoreColumnOrder { get; init; } = false;

    /// <summary>
    /// Los nombres que el servidor inventa para las claves ajenas declaradas sin nombre
    /// no tienen por qué coincidir entre dos bases iguales creadas en distinto orden.
    /// Con esto activo no cuentan como diferencia.
    /// </summary>
    public bool IgnoreGeneratedConstraintNames { get; init; } = true;

    /// <summary>
    /// Ignora por completo el juego de caracteres y la collation de tablas y columnas.
    /// Por omisión se comparan.
    /// </summary>
    public bool IgnoreCollation { get; init; } = false;

    /// <summary>
    /// Con él, las collations de MySQL y MariaDB que se corresponden entre sí se cuentan
    /// como iguales aunque tengan nombres distintos.
    /// </summary>
    public bool MapEquivalentCollations { get; init; } = true;

    /// <summary>
    /// En qué motor de almacenamiento está cada tabla. Por omisión se compara; ignorarlo
    /// es útil al comparar entre motores, donde Aria no existe en MySQL.
    /// </summary>
    public bool IgnoreTableEngine { get; init; } = false;

    /// <summary>
    /// El formato interno de cada tabla. Casi siempre lo elige el servidor, no el usuario.
    /// </summary>
    public bool IgnoreRowFormat { get; init; } = true;

    /// <summary>
    /// La partición de una tabla. Por omisión se compara; ignorarla es útil cuando el
    /// particionado se gestiona aparte en cada entorno.
    /// </summary>
    public bool IgnorePartitions { get; init; } = false;

    /// <summary>
    /// Los permisos de las cuentas viven en el servidor, no en la base. Al desactivarlo
    /// hace falta poder leer mysql.*.
    /// </summary>
    public bool IgnoreGrants { get; init; } = true;

    /// <summary>
    /// Con esto apagado (por omisión) solo se comparan los permisos de las cuentas que
    /// tienen algo sobre la base comparada; encenderlo incluye todas las del servidor,
    /// para clonarlo entero. Solo tiene sentido cuando IgnoreGrants está desactivado.
    /// </summary>
    public bool CompareAllAccounts { get; init; } = false;

    /// <summary>
    /// Recrear la tabla entera en vez de emitir la alteración. Es destructivo: los datos
    /// tienen que copiarse aparte y volver a traerse.
    /// </summary>
    public bool RecreateTablesInsteadOfAltering { get; init; } = false;

    /// <summary>
    /// Recrear vistas, rutinas, triggers y eventos aunque solo haya cambiado un detalle.
    /// No existe ALTER útil para el cuerpo de una rutina.
    /// </summary>
    public bool RecreateProgrammableObjects { get; init; } = true;

    /// <summary>
    /// Emitir MODIFY COLUMN antes que DROP COLUMN + ADD COLUMN, que borra los datos de la
    /// columna.
    /// </summary>
    public bool PreferModifyColumn { get; init; } = true;

    /// <summary>
    /// Escribir los nombres de tabla y vista en minúsculas, para destinos con
    /// lower_case_table_names = 1.
    /// </summary>
    public bool ForceLowercaseNames { get; init; } = false;

    /// <summary>
    /// Al crear tablas no escribir ENGINE y dejar que cada servidor use el suyo por
    /// omisión.
    /// </summary>
    public bool OmitEngineClause { get; init; } = false;

    /// <summary>
    /// No escribir el DEFINER en el script generado. El objeto se crea a nombre de quien
    /// ejecute el script, que en un despliegue a otro servidor es lo que se quiere.
    /// </summary>
    public bool OmitDefinerInScript { get; init; } = true;

    /// <summary>
    /// La plantilla del encabezado que cada script generado lleva al principio.
    /// </summary>
    public ScriptHeaderTemplate HeaderTemplate { get; init; } = ScriptHeaderTemplate.Default;

    /// <summary>
    /// CURRENT_TIMESTAMP y current_timestamp() son el mismo valor por omisión pese a
    /// escribirse distinto.
    /// </summary>
    public bool NormalizeEquivalentDefaults { get; init; } = true;

    /// <summary>Las opciones por omisión.</summary>
    public static SchemaCompareOptions Default { get; } = new();

    /// <summary>
    /// Para sincronizar entre motores distintos: ignora collation, motor y formato de
    /// fila, y cuenta como iguales las collations equivalentes.
    /// </summary>
    public static SchemaCompareOptions CrossEngine { get; } = Default with
    {
        IgnoreCollation = true,
        MapEquivalentCollations = true,
        IgnoreTableEngine = true,
        IgnoreRowFormat = true,
    };

    /// <summary>
    /// La explicación de cada opción, por el nombre de su propiedad. Totalmente ordinal
    /// porque se busca por nombre.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Descriptions { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [nameof(IgnoreAutoIncrementCounter)] = "El contador cambia con cada inserción: dejarlo activo convertiría cada tabla con autoincremento en una diferencia permanente.",
        [nameof(IgnoreDefiner)] = "El usuario que creó el objeto casi siempre difiere entre desarrollo y producción sin que eso signifique nada.",
        [nameof(IgnoreIntegerDisplayWidth)] = "MySQL 8.0.19 dejó de mostrar INT(11) y MariaDB lo conserva: la misma tabla se lee distinto en cada motor.",
        [nameof(IgnoreComments)] = "Útil cuando los comentarios se mantienen solo en una de las dos bases.",
        [nameof(IgnoreWhitespace)] = "El formato de una rutina no es una diferencia de esquema.",
        [nameof(IgnoreKeywordCase)] = "SELECT y select son lo mismo.",
        [nameof(IgnoreColumnOrder)] = "El orden importa para SELECT * y para los INSERT sin lista de columnas, así que por omisión sí se compara.",
        [nameof(IgnoreGeneratedConstraintNames)] = "Sin esto, dos bases iguales creadas en distinto orden mostrarían claves ajenas «solo en origen» y «solo en destino» por tener nombres inventados distintos.",
        [nameof(IgnoreCollation)] = "Ignora por completo el juego de caracteres y la collation.",
        [nameof(MapEquivalentCollations)] = "utf8mb4_0900_ai_ci de MySQL y utf8mb4_uca1400_ai_ci de MariaDB expresan la misma intención con nombres distintos.",
        [nameof(IgnoreTableEngine)] = "Útil al comparar entre motores, donde Aria no existe en MySQL.",
        [nameof(IgnoreRowFormat)] = "Casi siempre lo elige el servidor, no el usuario.",
        [nameof(IgnorePartitions)] = "Útil cuando el particionado se gestiona aparte en cada entorno.",
        [nameof(IgnoreGrants)] = "Los permisos viven en el servidor, no en la base, y sincronizarlos entre entornos casi nunca es lo que se quiere. Al desactivarlo hace falta poder leer mysql.*; si no se puede, la comparación sigue sin esta parte y lo dice.",
        [nameof(CompareAllAccounts)] = "Comparar todas las cuentas del servidor y no solo las que tienen permisos sobre la base comparada. Solo tiene sentido al clonar un servidor entero.",
        [nameof(RecreateTablesInsteadOfAltering)] = "Recrear la tabla entera en vez de alterarla. Se marca destructivo: los datos se copian a una tabla temporal y se vuelven a traer.",
        [nameof(RecreateProgrammableObjects)] = "Recrear vistas, rutinas, triggers y eventos aunque solo cambie un detalle. Es lo que se hacía siempre: no hay ALTER útil para el cuerpo de una rutina.",
        [nameof(PreferModifyColumn)] = "Usar MODIFY COLUMN antes que borrar y volver a añadir la columna. MODIFY conserva los datos.",
        [nameof(ForceLowercaseNames)] = "Escribir los nombres de tabla y vista en minúsculas, para destinos con lower_case_table_names = 1.",
        [nameof(OmitEngineClause)] = "No escribir ENGINE al crear tablas: el destino usa el suyo por omisión.",
        [nameof(OmitDefinerInScript)] = "No escribir DEFINER en el script. El objeto queda a nombre de quien lo ejecute, que suele ser lo que se quiere al desplegar a otro servidor.",
        [nameof(NormalizeEquivalentDefaults)] = "CURRENT_TIMESTAMP y current_timestamp() son el mismo valor por omisión.",
    };
}
