/*
 * Plain entity with a long key and one string column.
 */
namespace SentryRepro.Data
{
    public class EntityA
    {
        public long Id { get; set; }
        public string PropertyA { get; set; }
    }
}
