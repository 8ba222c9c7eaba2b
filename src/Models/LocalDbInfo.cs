/*
 * Immutable records holding local database counters, Couch task entries and index jobs with
 * optional progress.
 */
namespace PrisaVan.Models
{
    public sealed record LocalDbInfo(long DocCount, long DocDelCount, string UpdateSeq);

    public sealed record CouchTask(string Type, string Database, string DesignDocument, int? Progress);

    public sealed record IndexAufgabe(string Datenbank, string Ansicht, int? Prozent);
}
