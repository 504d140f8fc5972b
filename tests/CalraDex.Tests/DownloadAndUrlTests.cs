/*
 * Tests DownloadService against the local StaticServer, together with the url helpers of
 * ManifestClient. A complete partial file gets a 416 and is kept, a server that ignores Range
 * makes the file be rewritten from zero, a 404 throws, and relative urls resolve under the base
 * folder.
 */
using System.Net.Http;
using System.Text;
using CalraDex.Services;

namespace CalraDex.Tests;

public sealed class DownloadAndUrlTests : IDisposable
{
    private readonly TempGameDir _game = new();
    private readonly StaticServer _server = new();

    public void Dispose()
    {
        _server.Dispose();
        _game.Dispose();
    }

    [Fact]
    public async Task Partial_file_is_kept_or_rewritten_by_the_server_answer()
    {
        var content = Encoding.UTF8.GetBytes("0123456789abcdef");
        _server.Files["f.bin"] = content;
        var path = _game.File("f.bin.download");
        var service = new DownloadService(TimeSpan.FromSeconds(5));
        var offsets = new List<long>();

        // 416: the partial file is already whole.
        File.WriteAllBytes(path, content);
        // The existing 16 bytes go out as bytes=16-; the server answers 416, so the callback gets
        // 16 and the file is left as it is.
        await service.DownloadToFileAsync(_server.BaseUrl + "f.bin", path, content.Length, null, CancellationToken.None,
            onStartingOffsetAvailable: offsets.Add);
        Assert.Equal(content, File.ReadAllBytes(path));

        // 200 to a Range request: the file is written again from the start.
        _server.IgnoreRange = true;
        // With IgnoreRange the server sends 200 and all 16 bytes to the bytes=4- request, so the
        // four X bytes are replaced rather than appended to.
        File.WriteAllText(path, "XXXX");
        await service.DownloadToFileAsync(_server.BaseUrl + "f.bin", path, content.Length, null, CancellationToken.None,
            onStartingOffsetAvailable: offsets.Add);
        Assert.Equal(content, File.ReadAllBytes(path));

        Assert.Equal([content.Length, 0L], offsets);

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            service.DownloadToFileAsync(_server.BaseUrl + "missing.bin", _game.File("m.download"), 1, null, CancellationToken.None));
    }

    [Fact]
    public void Urls_resolve_against_the_base_folder_and_take_query_parameters()
    {
        Assert.Equal("http://cdn.example/a.pak", ManifestClient.MakeUrl("http://host/patch", "http://cdn.example/a.pak"));
        Assert.Equal("http://host/patch/files/a.pak", ManifestClient.MakeUrl("http://host/patch", "files/a.pak"));
        Assert.Equal("http://host/patch/files/a.pak", ManifestClient.MakeUrl("http://host/patch/", "files/a.pak"));

        // The plus sign is escaped as %2B, and a url that already has a query gets an ampersand
        // before the new parameter.
        Assert.Equal("http://host/a.pak?v=1.0%2Bb", ManifestClient.AppendQueryParameter("http://host/a.pak", "v", "1.0+b"));
        Assert.Equal("http://host/a.pak?v=1&_retry=5", ManifestClient.AppendQueryParameter("http://host/a.pak?v=1", "_retry", "5"));
    }
}
