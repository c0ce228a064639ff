/*
 * Two catalog change operations; the default value 0 matches neither member.
 */
namespace myCollections.Core.Catalog;

public enum CatalogChangeOperation
{
    Upsert = 1,
    Delete = 2,
}
