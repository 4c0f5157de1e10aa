/*
 * Tests two parts of the virtual-live feature. The first is a local display controller that folds
 * show, update and hide commands into one state with a revision number. The second is an asset
 * service that reads a catalogue over HTTP and installs model packages into a folder. The asset
 * tests send every HTTP request to the Files handler, which answers from a dictionary keyed by URL
 * path, so the catalogue, package and background bytes all come from memory. Packages are built
 * with Zip, which writes GBK entry names. Each asset test works in a fresh temp directory and
 * deletes it in finally.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;

namespace Barrage.Desktop.WinUI.Tests;

public class VirtualLiveTests
{
    [Fact]
    public async Task DisplayControllerFollowsShowUpdateAndHideAndKeepsWhatACommandLeavesNull()
    {
        var controller = new LocalVirtualLiveDisplayController();
        var raised = new List<VirtualLiveDisplayState>();
        // Collects every state the event raises, so the last assertions can check one event per
        // command, in command order.
        controller.StateChanged += (_, state) => raised.Add(state);

        var shown = await controller.ExecuteAsync(new VirtualLiveDisplayCommand(
            VirtualLiveDisplayCommandKind.Show, "a.model3.json", "camera-1", CameraName: "Front"));
        var updated = await controller.ExecuteAsync(new VirtualLiveDisplayCommand(
            VirtualLiveDisplayCommandKind.Update, AngleX: 12, MouthOpen: 0.5, UseBackground: true));
        // Hide carries no fields, so everything read from it below must come from what Show and
        // Update left behind.
        var hidden = await controller.ExecuteAsync(new VirtualLiveDisplayCommand(VirtualLiveDisplayCommandKind.Hide));

        // Revision counts commands: 1 after Show, 2 after Update, 3 after Hide.
        Assert.Equal((true, "a.model3.json", "camera-1", "Front", 1L, VirtualLiveDisplayCommandKind.Show),
            (shown.IsVisible, shown.ModelPath, shown.CameraId, shown.CameraName, shown.Revision, shown.LastCommandKind));
        // Update names no model path, yet the path from Show survives. EyeOpen reads 1.0 although
        // no command set it.
        Assert.Equal((true, "a.model3.json", 12.0, 0.5, 1.0, true, 2L, VirtualLiveDisplayCommandKind.Update),
            (updated.IsVisible, updated.ModelPath, updated.AngleX, updated.MouthOpen, updated.EyeOpen, updated.UseBackground, updated.Revision, updated.LastCommandKind));
        // After Hide the state is invisible but still keeps the camera from Show and the angle and
        // background flag from Update.
        Assert.Equal((false, "camera-1", 12.0, true, 3L, VirtualLiveDisplayCommandKind.Hide),
            (hidden.IsVisible, hidden.CameraId, hidden.AngleX, hidden.UseBackground, hidden.Revision, hidden.LastCommandKind));
        Assert.Equal([shown, updated, hidden], raised);
        Assert.Equal(hidden, controller.State);
    }

    [Fact]
    public async Task CatalogueDropsAnIncompleteEntryAndInstallExtractsGbkNamesRepairsTheModelAndWritesMetadata()
    {
        var root = Directory.CreateTempSubdirectory();
        try
        {
            // The model file points Moc at an old/ folder the package lacks, and its texture at
            // textures/ while the PNG sits under 白藤.2048. Install is expected to rewrite both to
            // files that exist.
            var package = Zip(
                ("白藤/白藤.model3.json", """{"FileReferences":{"Moc":"old/白藤.moc3","Textures":["textures/texture_00.png"]}}"""),
                ("白藤/白藤.moc3", "moc"),
                ("白藤/白藤.2048/texture_00.png", "png"));
            var background = "background"u8.ToArray();
            var catalogue = JsonSerializer.SerializeToUtf8Bytes(new
            {
                assets = new object[] { Item("rattan", package, background), new { id = "broken", type = "avatar", name = "broken" } }
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The handler maps request paths to bytes, so the package and background URLs that
            // Item builds resolve by their path alone.
            using var service = new VirtualLiveAssetService(new Files(new()
            {
                ["/v1/virtual-live/assets"] = catalogue,
                ["/rattan.zip"] = package,
                ["/background.png"] = background
            }), root.FullName);

            var item = Assert.Single(await service.GetCatalogAsync());
            var installed = await service.InstallAsync(item);

            // The entry sits under root, then the asset id, then model, then the archive's own
            // folder. This shows that the GBK entry names were decoded back to the original
            // characters.
            Assert.Equal(Path.Combine(root.FullName, "rattan", "model", "白藤", "白藤.model3.json"), installed.EntryPath);
            var references = JsonNode.Parse(File.ReadAllText(installed.EntryPath))!["FileReferences"]!;
            Assert.Equal("白藤.moc3", references["Moc"]!.GetValue<string>());
            Assert.Equal("白藤.2048/texture_00.png", references["Textures"]![0]!.GetValue<string>());
            Assert.Equal(background, File.ReadAllBytes(installed.BackgroundPath));
            // asset.json is the written metadata. GetInstalled must then report the same entry
            // path as the install did.
            Assert.True(File.Exists(Path.Combine(installed.Root, "asset.json")));
            Assert.Equal(installed.EntryPath, service.GetInstalled(item)?.EntryPath);
        }
        finally
        {
            root.Delete(true);
        }
    }

    [Fact]
    public async Task InstallRefusesAMismatchingHashAndAnEntryEscapingTheAssetFolder()
    {
        var root = Directory.CreateTempSubdirectory();
        try
        {
            var good = Zip(("a/a.model3.json", "{}"));
            // The second entry climbs two folders above the extraction target.
            var escaping = Zip(("a/a.model3.json", "{}"), ("../../outside.txt", "x"));
            var background = "background"u8.ToArray();
            using var service = new VirtualLiveAssetService(new Files(new()
            {
                ["/tampered.zip"] = good,
                ["/escaping.zip"] = escaping,
                ["/background.png"] = background
            }), root.FullName);

            // The explicit hash replaces the one Item would compute from the package bytes.
            await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(Item("tampered", good, background, new string('0', 64))));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(Item("escaping", escaping, background)));

            // Both refused installs must leave the root empty, so nothing partly extracted or
            // written survives a failure.
            Assert.Empty(Directory.EnumerateFileSystemEntries(root.FullName));
        }
        finally
        {
            root.Delete(true);
        }
    }

    /// <summary>
    /// Builds a catalogue item whose URLs, SHA-256 hex hashes and lengths match the given bytes.
    /// Passing packageSha256 overrides only the package hash.
    /// </summary>
    private static VirtualLiveAssetCatalogItem Item(string id, byte[] package, byte[] background, string? packageSha256 = null) => new(
        id, "avatar", id, "", "",
        new VirtualLiveAssetPackage($"https://cdn.test/{id}.zip", packageSha256 ?? Convert.ToHexString(SHA256.HashData(package)), package.Length),
        new VirtualLiveAssetBackground("https://cdn.test/background.png", Convert.ToHexString(SHA256.HashData(background)), background.Length, "image/png"));

    /// <summary>Entry names are written in GBK, without the UTF-8 flag.</summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        // Code page 936 can only be obtained from Encoding.GetEncoding after this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream();
        // leaveOpen is true so the stream stays usable after the archive is disposed. Disposal
        // writes the central directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.GetEncoding(936)))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Answers 200 with the stored bytes for a known path and 404 otherwise. Host and query play no
    /// part in the lookup.
    /// </summary>
    private sealed class Files(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
