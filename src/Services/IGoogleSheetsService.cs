/*
 * Declares a store of feedback records: append one, read a page by skip and take (the first 100 by
 * default), count records, and seed the header row.
 */
using RenraTo.Models;

namespace RenraTo.Services
{
    public interface IGoogleSheetsService
    {
        Task AppendAsync(FeedbackRecord record, CancellationToken ct = default);
        Task<IReadOnlyList<FeedbackRecord>> ReadAsync(int skip = 0, int take = 100, CancellationToken ct = default);
        Task<int> CountAsync(CancellationToken ct = default);

        // Optional initializer for header row
        Task SeedHeadersAsync(CancellationToken ct = default);
    }
}
