namespace myCollections.Utils.Enums;

/// <summary>
/// Apps is 0 and is the default value. All is 1, so an unset field reads as Apps, not All.
/// </summary>
public enum EntityType
{
    Apps,
    All,
    Artist,
    Books,
    Games,
    LateLoan,
    Loan,
    Movie,
    Music,
    Nds,
    Series,
    XXX,
    // Last, so the values already stored keep their numbers.
    Unknown
}
