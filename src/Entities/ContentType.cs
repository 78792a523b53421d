/*
 * Memberless enum; media code casts its values to integer folder names.
 */
namespace VerticalPlatform.Core.Data.Entities
{
    public enum ContentType
    {
    }
}
