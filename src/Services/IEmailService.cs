/*
 * Declares email sending, plain or with attached form files; both calls return a success flag
 * paired with an error text.
 */
using Microsoft.AspNetCore.Http;
using RenraTo.Models;

namespace RenraTo.Services
{
    public interface IEmailService
    {
        Task<(bool Ok, string Error)> SendAsync(EmailRequest request, CancellationToken ct = default);
        Task<(bool Ok, string Error)> SendWithFilesAsync(EmailRequest request, IList<IFormFile> files, CancellationToken ct = default);
    }
}
