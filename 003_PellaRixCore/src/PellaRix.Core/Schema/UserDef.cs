using System.Collections.Immutable;

namespace PellaRix.Core.Schema;

/// <summary>
/// Una cuenta o un <i>role</i> tal como el servidor lo declara, leída de forma directa a una
/// estructura ya normalizada.
/// </summary>
/// <remarks>
/// <para>
/// Lo que llega aquí ya es estructura: quién es, de qué plugin se autentica, qué se le
/// concedió y a qué pertenece.
/// </para>
/// <para>
/// Cálculo puro: sin acceso a base de datos ni a disco.
/// </para>
/// </remarks>
/// <param name="Account">Cuenta o rol, <c>usuario@host</c>.</param>
/// <param name="IsRole">Si se creó con <c>CREATE ROLE</c>.</param>
/// <param name="AuthPlugin">Plugin de autenticación; vacío si no se leyó.</param>
/// <param name="Grants">Concesiones propias, sin las heredadas por otro role.</param>
/// <param name="GrantedRoles">Roles a los que pertenece.</param>
/// <param name="DefaultRoles">Roles que se activan al entrar.</param>
/// <param name="Locked">Si está bloqueada.</param>
public sealed record UserDef(
    AccountName Account,
    bool IsRole = false,
    string AuthPlugin = "",
    ImmutableArray<PrivilegeGrant> Grants = default,
    ImmutableArray<AccountName> GrantedRoles = default,
    ImmutableArray<AccountName> DefaultRoles = default,
    bool Locked = false)
{
    /// <summary>Las concesiones, vacía si no se informaron.</summary>
    public ImmutableArray<PrivilegeGrant> SafeGrants =>
        Grants.IsDefault ? ImmutableArray<PrivilegeGrant>.Empty : Grants;

    /// <summary>Los roles concedidos, vacía si no se informaron.</summary>
    public ImmutableArray<AccountName> SafeGrantedRoles =>
        GrantedRoles.IsDefault ? ImmutableArray<AccountName>.Empty : GrantedRoles;

    /// <summary>Los roles por defecto, vacía si no se informaron.</summary>
    public ImmutableArray<AccountName> SafeDefaultRoles =>
        DefaultRoles.IsDefault ? ImmutableArray<AccountName>.Empty : DefaultRoles;

    /// <summary>Si toca la base indicada por alguna de sus concesiones.</summary>
    /// <param name="database">Base que se mira.</param>
    /// <param name="comparer">Misma comparación que los objetos: cada SO la suya.</param>
    public bool Touches(string database, StringComparer comparer) =>
        SafeGrants.Any(grant => grant.AppliesTo(database, comparer));

    /// <summary>
    /// La misma cuenta con solo las concesiones que tocan una base.
    /// </summary>
    /// <remarks>
    /// Es lo que separa el permiso que sobra del permiso que falta: quien puede ocultar tablas
    /// en la captura compara contra aquí, o todo lo que queda fuera de la selección saldría
    /// como un privilegio que el origen no concedió.
    /// </remarks>
    /// <param name="database">Base de la selección.</param>
    /// <param name="comparer">Misma comparación de los objetos.</param>
    public UserDef RestrictedTo(string database, StringComparer comparer)
    {
        // A null comparer throws here. The database itself is not checked and goes straight to the
        // comparer.
        ArgumentNullException.ThrowIfNull(comparer);
        // Only Grants is replaced; IsRole, AuthPlugin, the role lists and Locked are kept. Global
        // grants survive any restriction because AppliesTo accepts them for every database. An
        // account whose grants are all filtered out is still returned, with an empty list.
        return this with
        {
            Grants = [.. SafeGrants.Where(grant => grant.AppliesTo(database, comparer))],
        };
    }
}
