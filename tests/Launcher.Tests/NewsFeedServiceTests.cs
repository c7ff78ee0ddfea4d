/*
 * Serves news feeds from a StubServer and checks which items NewsFeedService.GetLatestAsync keeps
 * and which feeds or addresses it refuses.
 */
using System.Text;

namespace Launcher.Tests;

[Collection("Environment")]
public class NewsFeedServiceTests
{
    [Fact]
    public async Task ServedFeedSkipsBlankItemsAndReturnsTwoTrimmed()
    {
        using var server = new StubServer();
        // The mixed casing of SchemaVersion and items is accepted; the whitespace-only title is
        // dropped, values are trimmed and only the first two remaining items come back.
        server.Files["news.json"] = Encoding.UTF8.GetBytes("""
            {"SchemaVersion":1,"items":[
              {"title":"  ","description":"blank title"},
              {"title":" First ","description":" One "},
              {"title":"Second","description":"Two"},
              {"title":"Third","description":"Three"}]}
            """);

        // Set before NewsFeedUri is read, so that URI points at the stub.
        Environment.SetEnvironmentVariable("LAUNCHER_BASE_URI", server.BaseUri.ToString());

        var items = await new NewsFeedService(LauncherConfiguration.NewsFeedUri).GetLatestAsync();

        Assert.Equal([new NewsItem("First", "One"), new NewsItem("Second", "Two")], items);
    }

    [Fact]
    public async Task OversizedFeedAndOtherSchemaVersionsAreRefused()
    {
        using var server = new StubServer();
        // 64 KiB of padding after valid JSON pushes the body past the feed's size limit.
        server.Files["big.json"] = Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"items\":[]}" + new string(' ', 64 * 1024));
        server.Files["v2.json"] = Encoding.UTF8.GetBytes("{\"schemaVersion\":2,\"items\":[]}");

        await Assert.ThrowsAsync<InvalidDataException>(() => new NewsFeedService(server["big.json"]).GetLatestAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => new NewsFeedService(server["v2.json"]).GetLatestAsync());
    }

    [Fact]
    public void PlainHttpIsRefusedUnlessLoopback()
    {
        // The constructor throws at once, before any request is made.
        Assert.Throws<InvalidDataException>(() => new NewsFeedService(new Uri("http://game-launcher.example/news.json")));
    }
}
