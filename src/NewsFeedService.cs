/*
 * Fetches a JSON news feed over HTTPS, or over plain HTTP only to a loopback host, and returns at
 * most two trimmed news items. GetLatestAsync passes the feed through ReadBoundedAsync, which
 * buffers the body into a memory stream capped at 64 KiB. It then deserializes the buffer and
 * checks the schema version. One static client with an eight-second timeout serves every request.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Launcher;

internal sealed class NewsFeedService
{
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private sealed record NewsFeed(
        int SchemaVersion,
        List<NewsFeedItem> Items
    );

    private sealed record NewsFeedItem(
        string Title,
        string Description
    );

    private const int MaxFeedBytes = 64 * 1024;

    private readonly Uri _feedUri;

    public NewsFeedService(Uri feedUri)
    {
        _feedUri = feedUri ?? throw new ArgumentNullException(nameof(feedUri));
        // An http URI passes only when its host is loopback, such as localhost; any other scheme
        // is refused.
        if (_feedUri.Scheme != Uri.UriSchemeHttps &&
            (_feedUri.Scheme != Uri.UriSchemeHttp || !_feedUri.IsLoopback))
            throw new InvalidDataException("Launcher news feed must use HTTPS.");
    }

    public async Task<IReadOnlyList<NewsItem>> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        using var limited = await ReadBoundedAsync(_feedUri, MaxFeedBytes, "Launcher news feed", cancellationToken);
        var feed = await JsonSerializer.DeserializeAsync<NewsFeed>(
                       limited,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                       cancellationToken)
                   ?? throw new InvalidDataException("Launcher news feed is invalid.");
        // Version 1 is the only accepted schema, and a missing items array is refused rather than
        // treated as empty.
        if (feed.SchemaVersion != 1 || feed.Items is null)
            throw new InvalidDataException("Launcher news feed schema is unsupported.");

        // Items with a blank title or description are skipped before counting, so the result is
        // the first two complete items.
        return feed.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Title) && !string.IsNullOrWhiteSpace(item.Description))
            .Take(2)
            .Select(item => new NewsItem(item.Title.Trim(), item.Description.Trim()))
            .ToArray();
    }

    /// <summary>
    /// Reads a small document whole into memory, refusing it when it is over maxBytes.
    /// </summary>
    internal static async Task<MemoryStream> ReadBoundedAsync(Uri uri, int maxBytes, string documentName, CancellationToken cancellationToken)
    {
        // Completing at the headers lets the body be streamed and counted here, instead of being
        // buffered whole by the client first.
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length over the cap fails before any body is read, and a missing length is
        // left to the counting loop.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException(documentName + " is too large.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var limited = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(chunk, cancellationToken);
            if (read == 0)
                break;
            // The cap is counted across chunks: a body of exactly maxBytes passes, one byte more throws.
            if (limited.Length + read > maxBytes)
                throw new InvalidDataException(documentName + " is too large.");
            await limited.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        }
        // Rewinds so the deserializer reads from the start; the caller owns and disposes the
        // stream.
        limited.Position = 0;
        return limited;
    }
}
