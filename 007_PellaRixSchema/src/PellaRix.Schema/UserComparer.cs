/*
 * Compares accounts and roles between two catalog models and yields one ObjectDiff per account,
 * keyed by AccountName. Compare matches each source user against a dictionary of target users and
 * calls CompareOne for accounts present on both sides. A second pass adds accounts found only in
 * the target, and the result is sorted by display name. CompareOne diffs grants by MatchKey,
 * granted roles by equality, and default roles by the sorted text from DescribeDefaults. Describe
 * renders each side as GRANT statements in a fixed order so the two texts line up.
 */
using System.Collections.Immutable;
using PellaRix.Core.Catalog;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

/// <summary>
/// Diferencias de cuentas y permisos entre dos catálogos.
/// Se calcula en C# por contratos explícitos de MySQL: GRANT/REVOKE, roles y roles activos.
/// </summary>
public static class UserComparer
{
    public static ImmutableArray<ObjectDiff> Compare(SchemaModel source, SchemaModel target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // If either catalog reports its grants as unavailable, no account diffs are produced at
        // all, instead of every account showing up as one-sided.
        if (!string.IsNullOrEmpty(source.GrantsUnavailable) || !string.IsNullOrEmpty(target.GrantsUnavailable)) return [];

        ImmutableArray<ObjectDiff>.Builder diffs = ImmutableArray.CreateBuilder<ObjectDiff>();
        // ToDictionary throws if two target users share an Account, while duplicate source
        // accounts are each matched and produce separate entries.
        Dictionary<AccountName, UserDef> targetUsers = target.SafeUsers.ToDictionary(user => user.Account);

        foreach (UserDef sourceUser in source.SafeUsers)
        {
            DatabaseObjectKind kind = sourceUser.IsRole ? DatabaseObjectKind.Role : DatabaseObjectKind.User;
            if (!targetUsers.TryGetValue(sourceUser.Account, out UserDef? targetUser))
            {
                diffs.Add(new ObjectDiff(kind, sourceUser.Account.Display, DiffState.OnlyInSource, default, Describe(sourceUser), string.Empty));
                continue;
            }

            ImmutableArray<PropertyDelta> delta = CompareOne(sourceUser, targetUser);
            diffs.Add(new ObjectDiff(kind, sourceUser.Account.Display,
                delta.IsEmpty ? DiffState.Equal : DiffState.Different, delta, Describe(sourceUser), Describe(targetUser)));
        }

        foreach (UserDef targetUser in target.SafeUsers)
        {
            // This is a linear search per target user. Accounts already matched in the first loop
            // are skipped here, so each shared account appears only once.
            if (source.SafeUsers.Any(user => user.Account == targetUser.Account)) continue;
            diffs.Add(new ObjectDiff(targetUser.IsRole ? DatabaseObjectKind.Role : DatabaseObjectKind.User,
                targetUser.Account.Display, DiffState.OnlyInTarget, default, string.Empty, Describe(targetUser)));
        }

        return diffs.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToImmutableArray();
    }

    private static ImmutableArray<PropertyDelta> CompareOne(UserDef source, UserDef target)
    {
        ImmutableArray<PropertyDelta>.Builder changes = ImmutableArray.CreateBuilder<PropertyDelta>();
        // A later target grant with the same MatchKey overwrites an earlier one, so only the last
        // one takes part in matching.
        Dictionary<string, PrivilegeGrant> targetGrants = new(StringComparer.Ordinal);
        foreach (PrivilegeGrant grant in target.SafeGrants) targetGrants[grant.MatchKey] = grant;

        foreach (PrivilegeGrant sourceGrant in source.SafeGrants)
        {
            if (!targetGrants.TryGetValue(sourceGrant.MatchKey, out PrivilegeGrant? targetGrant))
            {
                changes.Add(new PropertyDelta(DeltaKind.Added, "Permiso", Target(sourceGrant), string.Empty, sourceGrant.PrivilegesSql, null));
                continue;
            }

            // The privilege lists are compared element by element in order, ignoring case, and the
            // grant option is compared separately.
            if (!sourceGrant.SafePrivileges.SequenceEqual(targetGrant.SafePrivileges, StringComparer.OrdinalIgnoreCase)
                || sourceGrant.WithGrantOption != targetGrant.WithGrantOption)
            {
                // The change is destructive only when the target holds a privilege the source
                // lacks. For example, source SELECT against target SELECT, INSERT is destructive,
                // while the reverse is not. A change in the grant option alone is never
                // destructive.
                bool destructive = targetGrant.SafePrivileges.Any(privilege =>
                    !sourceGrant.SafePrivileges.Contains(privilege, StringComparer.OrdinalIgnoreCase));
                changes.Add(new PropertyDelta(DeltaKind.Changed, "Permiso", Target(sourceGrant), "privilegios",
                    sourceGrant.PrivilegesSql + (sourceGrant.WithGrantOption ? " (con GRANT OPTION)" : ""),
                    targetGrant.PrivilegesSql + (targetGrant.WithGrantOption ? " (con GRANT OPTION)" : ""), destructive));
            }
        }
        foreach (PrivilegeGrant targetGrant in target.SafeGrants)
        {
            // Any grant found only in the target is always reported as a destructive removal.
            if (!source.SafeGrants.Any(grant => grant.MatchKey == targetGrant.MatchKey))
                changes.Add(new PropertyDelta(DeltaKind.Removed, "Permiso", Target(targetGrant), string.Empty, null, targetGrant.PrivilegesSql, true));
        }

        foreach (AccountName sourceRole in source.SafeGrantedRoles)
        {
            if (!target.SafeGrantedRoles.Contains(sourceRole))
                changes.Add(new PropertyDelta(DeltaKind.Added, "Rol", sourceRole.Display, string.Empty, sourceRole.Display, null));
        }
        foreach (AccountName targetRole in target.SafeGrantedRoles)
        {
            if (!source.SafeGrantedRoles.Contains(targetRole))
                changes.Add(new PropertyDelta(DeltaKind.Removed, "Rol", targetRole.Display, string.Empty, null, targetRole.Display, true));
        }

        string sourceDefaults = DescribeDefaults(source);
        string targetDefaults = DescribeDefaults(target);
        // Comparing the sorted texts makes role order irrelevant. The kind is Removed when the
        // source has no default roles, and the change is destructive only when the source has none
        // and the target has some.
        if (!string.Equals(sourceDefaults, targetDefaults, StringComparison.Ordinal))
            changes.Add(new PropertyDelta(source.SafeDefaultRoles.IsEmpty ? DeltaKind.Removed : DeltaKind.Changed,
                "Rol por omisión", source.Account.Display, "roles activos al conectar", sourceDefaults, targetDefaults,
                source.SafeDefaultRoles.IsEmpty && !target.SafeDefaultRoles.IsEmpty));

        return changes.ToImmutable();
    }

    public static string DescribeDefaults(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Roles are sorted ordinally by display so the same set always gives the same string. An
        // empty set gives NONE, which is what CompareOne compares.
        return user.SafeDefaultRoles.IsEmpty ? "NONE"
            : string.Join(", ", user.SafeDefaultRoles.Select(role => role.Display).OrderBy(display => display, StringComparer.Ordinal));
    }

    /// <summary>
    /// Builds a readable label for the grant. Table scope and any unlisted scope fall through to
    /// Database.Object.
    /// </summary>
    private static string Target(PrivilegeGrant grant) => grant.Scope switch
    {
        GrantScope.Global => "todo el servidor",
        GrantScope.Database => grant.Database + ".*",
        GrantScope.Routine => "rutina " + grant.Database + "." + grant.Object,
        GrantScope.Column => $"{grant.Database}.{grant.Object} ({string.Join(", ", grant.SafeColumns)})",
        _ => grant.Database + "." + grant.Object
    };

    /// <summary>SQL regenerado en orden canónico; usarse solo con la contraparte extraída del mismo servidor.</summary>
    public static string Describe(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        List<string> statements = [];
        // Ordering grants by MatchKey and roles by display makes the text independent of the order
        // they appear in the catalog.
        foreach (PrivilegeGrant grant in user.SafeGrants.OrderBy(g => g.MatchKey, StringComparer.Ordinal))
        {
            statements.Add($"GRANT {grant.PrivilegesSql} ON {grant.TargetSql} TO {user.Account.Sql}"
                + (grant.WithGrantOption ? " WITH GRANT OPTION" : string.Empty));
        }
        foreach (AccountName role in user.SafeGrantedRoles.OrderBy(r => r.Display, StringComparer.Ordinal))
            statements.Add("GRANT " + role.Sql + " TO " + user.Account.Sql);
        // An account with no grants and no roles is shown as a single SQL comment line instead of
        // an empty string.
        return statements.Count == 0
            ? "-- " + user.Account.Display + " no tiene permisos sobre esta base."
            : string.Join(Environment.NewLine, statements);
    }
}
