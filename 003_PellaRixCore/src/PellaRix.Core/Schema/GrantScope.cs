namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>Nivel al que se concede un privilegio.</summary>
public enum GrantScope
{
    Global,
    Database,
    Table,
    Column,
    Routine,
}
