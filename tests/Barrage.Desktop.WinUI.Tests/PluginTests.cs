/*
 * Tests the plugin host. PluginProtocol envelopes are serialized and checked for plugin id,
 * instance id, protocol version, payload and type format. GenericPluginSettingsRuntime answers
 * each inbound message through its OutboundMessage event and gates each request type on a manifest
 * capability. PluginRuntimeRegistry fans live gifts, likes, chat and bus messages out to
 * subscribed instances, dropping repeats. PluginGiftEventFactory shapes events, and
 * PluginInstallationService installs a catalogue package only when its size and SHA-256 match.
 * Helpers send one message and read the last reply, which relies on the runtime answering
 * synchronously inside HandleMessage.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Barrage.Contracts;
using Barrage.Desktop.WinUI.Plugins;

namespace Barrage.Desktop.WinUI.Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Each test gets its own empty folder, which serves as the settings, shared storage and
    /// install root.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    /// <summary>
    /// Uses the id as both id and name; the only capabilities granted are the ones passed in.
    /// </summary>
    private static PluginManifest Manifest(string id, params string[] capabilities) =>
        new(3, id, id, "1.0.0", "settings.html", "overlay.html", "cover.png", Capabilities: capabilities);

    /// <summary>
    /// Collects every outbound message. Clone detaches each element from its JsonDocument so that
    /// it stays readable afterwards.
    /// </summary>
    private static List<JsonElement> Outbox(GenericPluginSettingsRuntime runtime)
    {
        var sent = new List<JsonElement>();
        runtime.OutboundMessage += (_, json) => sent.Add(JsonDocument.Parse(json).RootElement.Clone());
        return sent;
    }

    /// <summary>
    /// Returns the last outbound message, which is the reply only because HandleMessage answers
    /// before returning.
    /// </summary>
    private static JsonElement Send(GenericPluginSettingsRuntime runtime, List<JsonElement> sent, string plugin, string instance, string type, object payload)
    {
        runtime.HandleMessage(PluginProtocol.Serialize(plugin, instance, type, payload));
        return sent[^1];
    }

    private static string Type(JsonElement message) => message.GetProperty("type").GetString()!;

    private static JsonElement Payload(JsonElement message) => message.GetProperty("payload");

    [Fact]
    public void EnvelopesRoundTripAndBadOnesAreRefusedWithHostErrorCodes()
    {
        var json = PluginProtocol.Serialize("demo", "main", "settings.get", new { key = "volume" });
        var envelope = PluginProtocol.Parse(json, "demo", "main");
        Assert.Equal(("demo", "main", "settings.get", "volume"),
            (envelope.PluginId, envelope.InstanceId, envelope.Type, envelope.Payload.GetProperty("key").GetString()));
        // The same envelope is refused for a different expected instance.
        Assert.Throws<UnauthorizedAccessException>(() => PluginProtocol.Parse(json, "demo", "other"));
        // Protocol version 2 is rejected.
        Assert.Throws<InvalidDataException>(() => PluginProtocol.Parse(json.Replace("\"protocolVersion\":1", "\"protocolVersion\":2"), "demo"));
        // An envelope with no payload is invalid.
        Assert.Throws<InvalidDataException>(() => PluginProtocol.Parse("""{"protocolVersion":1,"pluginId":"demo","instanceId":"main","type":"a.b"}""", "demo"));
        // The type format is also enforced when serializing; "Bad-Type" has uppercase letters and
        // a hyphen.
        Assert.Throws<InvalidDataException>(() => PluginProtocol.Serialize("demo", "main", "Bad-Type", null));

        // This runtime has no capabilities, so every gated request below must be denied.
        using var runtime = new GenericPluginSettingsRuntime(Manifest("demo"), "main",
            _ => PluginRuntimeRequestResult.Ok(), _ => PluginRuntimeRequestResult.Ok(), _ => PluginRuntimeRequestResult.Ok(),
            store: new PluginSettingsStore(_folder.FullName), sharedStorage: new PluginSharedStorage(_folder.FullName));
        var sent = Outbox(runtime);
        // An instance mismatch is not thrown to the caller but answered with an invalid_envelope
        // error message.
        runtime.HandleMessage(PluginProtocol.Serialize("demo", "other", "host.ready", new { }));
        Assert.Equal("invalid_envelope", Payload(sent[^1]).GetProperty("code").GetString());
        Assert.Equal("unsupported_type", Payload(Send(runtime, sent, "demo", "main", "no.such", new { })).GetProperty("code").GetString());
        Assert.Equal("capability_denied", Payload(Send(runtime, sent, "demo", "main", "settings.get", new { key = "a" })).GetProperty("code").GetString());
        // Shared storage errors are nested under "error" rather than at the top of the payload.
        Assert.Equal("capability_denied", Payload(Send(runtime, sent, "demo", "main", "shared.storage.get", new { callId = "c", key = "a" }))
            .GetProperty("error").GetProperty("code").GetString());
        // host.ready needs no capability and replies with the runtime's own instance id.
        var ready = Send(runtime, sent, "demo", "main", "host.ready", new { });
        Assert.Equal(("host.ready", "main"), (Type(ready), ready.GetProperty("instanceId").GetString()));
    }

    [Fact]
    public void RuntimeKeepsSettingsSharesStorageAndAnswersFromTheGiftCatalogue()
    {
        var gifts = Path.Combine(_folder.FullName, "gifts");
        Directory.CreateDirectory(gifts);
        File.WriteAllBytes(Path.Combine(gifts, "rose.png"), [1]);
        // One gift is downloaded and one failed; both entries have an exported file name.
        File.WriteAllText(Path.Combine(gifts, "manifest.json"), """
            {"gifts":[
              {"platform":"tiktok","download_status":"downloaded","gift_id":"5655","name":"Rose","sha256":"","exported_file":"rose.png"},
              {"platform":"tiktok","download_status":"failed","gift_id":"7934","name":"Heart","sha256":"","exported_file":"heart.png"}]}
            """);
        var shared = new PluginSharedStorage(_folder.FullName);
        using var runtime = new GenericPluginSettingsRuntime(Manifest("demo", "storage.settings", "storage.shared", "gift.catalog"), "main",
            _ => PluginRuntimeRequestResult.Ok(), _ => PluginRuntimeRequestResult.Ok(), _ => PluginRuntimeRequestResult.Ok(),
            giftCatalog: new GiftCatalog(Path.Combine(gifts, "manifest.json")),
            store: new PluginSettingsStore(_folder.FullName), sharedStorage: shared);
        var sent = Outbox(runtime);
        JsonElement Call(string type, object payload) => Payload(Send(runtime, sent, "demo", "main", type, payload));

        // A value that is set, read, then removed reads back with found set to false.
        Call("settings.set", new { key = "volume", value = 3 });
        Assert.Equal(3, Call("settings.get", new { key = "volume" }).GetProperty("value").GetInt32());
        Assert.True(Call("settings.remove", new { key = "volume" }).GetProperty("removed").GetBoolean());
        Assert.False(Call("settings.get", new { key = "volume" }).GetProperty("found").GetBoolean());

        // After subscribing to the "score/" prefix, a write by another plugin id is pushed to this
        // runtime as shared.storage.changed, naming the source.
        Call("shared.storage.subscribe", new { callId = "1", prefix = "score/" });
        shared.Set("score/red", JsonSerializer.SerializeToElement(2), "other");
        var changed = sent[^1];
        Assert.Equal(("shared.storage.changed", "score/red", "other"),
            (Type(changed), Payload(changed).GetProperty("key").GetString(), Payload(changed).GetProperty("sourcePluginId").GetString()));
        // The increment adds 3 to the stored 2, giving 5.
        Assert.Equal(5, Call("shared.storage.increment", new { callId = "2", key = "score/red", amount = 3 }).GetProperty("value").GetDecimal());
        Assert.Equal(5, Call("shared.storage.get", new { callId = "3", key = "score/red" }).GetProperty("value").GetInt32());
        var list = Call("shared.storage.list", new { callId = "4", prefix = "score/" });
        // List replies echo the callId so the plugin can match them to its calls.
        Assert.Equal(("4", "score/red"), (list.GetProperty("callId").GetString(), list.GetProperty("entries")[0].GetProperty("key").GetString()));

        // Both gifts are listed, whatever their download status.
        Assert.Equal(2, Call("gifts.list", new { }).GetProperty("gifts").GetArrayLength());
        // Searching "heart" finds the gift named "Heart", so the name match ignores case.
        Assert.Equal("7934", Call("gifts.query", new { search = "heart" }).GetProperty("gifts")[0].GetProperty("giftId").GetString());
        var rose = Call("gifts.get", new { giftId = "5655" }).GetProperty("gift");
        // A downloaded gift's icon URL is a fixed virtual host followed by its exported file name.
        Assert.Equal("https://gifts.ralnovik.local/rose.png", rose.GetProperty("iconUrl").GetString());
        // A gift whose download failed gets an empty icon URL, even though its manifest entry
        // names a file.
        Assert.Equal("", Call("gifts.get", new { giftId = "7934" }).GetProperty("gift").GetProperty("iconUrl").GetString());
        Assert.False(Call("gifts.get", new { giftId = "1" }).GetProperty("found").GetBoolean());
        // gifts.get without giftId is answered with invalid_payload.
        Assert.Equal("invalid_payload", Call("gifts.get", new { }).GetProperty("code").GetString());
    }

    [Fact]
    public void RegistryDeliversEachGiftOnceLikesAndChatForTheRoomAndBusEventsBetweenInstances()
    {
        using var registry = new PluginRuntimeRegistry(_ => PluginRuntimeRequestResult.Ok(), null, new PluginSharedStorage(_folder.FullName));
        var listener = registry.GetOrCreate(Manifest("demo", "live.gifts", "live.likes", "live.chat", "bus.subscribe"), "a");
        var publisher = registry.GetOrCreate(Manifest("demo", "bus.publish"), "b");
        // GetOrCreate returns the existing runtime for plugin "demo" and instance "a", ignoring
        // the new manifest.
        Assert.Same(listener, registry.GetOrCreate(Manifest("demo"), "a"));
        var heard = Outbox(listener);
        var published = Outbox(publisher);
        foreach (var type in new[] { "live.gifts.subscribe", "live.likes.subscribe", "live.chat.subscribe" })
            Send(listener, heard, "demo", "a", type, new { });
        Send(listener, heard, "demo", "a", "bus.subscribe", new { topic = "chat.vote" });
        // Drops the subscription replies so that only dispatched events are counted below.
        heard.Clear();

        var gift = new GiftEvent("s", "r1", DateTimeOffset.UtcNow, "m1", "u", "Ann", "5655", "Rose", 1, 1);
        // Room r1 is delivered once here.
        registry.DispatchGift("r1", "r1", PluginGiftEventFactory.FromTikTok(gift, "host"));
        Assert.True(PluginGiftEventFactory.TryFromAlvaZo(JsonSerializer.SerializeToElement(
            new { Type = 4, Data = new { MsgId = "m1", RoomId = "r1", GiftId = "5655" } }), out var relayed));
        // The relayed copy has the same message id m1 and room r1, so it must not produce a second
        // gift event.
        registry.DispatchAccountScopedGift(relayed);
        // This gift is for room r2 under r1, and it is not delivered.
        registry.DispatchGift("r2", "r1", PluginGiftEventFactory.FromTikTok(gift with { MessageId = "m2", RoomId = "r2" }, "host"));
        var like = PluginGiftEventFactory.FromTikTok(new LikeEvent("s", "r1", DateTimeOffset.UtcNow, "u", "Ann", 4), "host");
        registry.DispatchLike("r1", "r1", like);
        // The same like with a null second argument is not delivered, so only one like event is
        // heard.
        registry.DispatchLike("r1", null, like);
        registry.DispatchChat("r1", "r1", PluginGiftEventFactory.FromTikTok(
            new ChatEvent("s", "r1", DateTimeOffset.UtcNow, "c1", "u", "Ann", "hi"), "host"));
        // Exactly one event per stream reaches the listener, in dispatch order.
        Assert.Equal(new[] { "live.gifts.event", "live.likes.event", "live.chat.event" }, heard.Select(Type));

        heard.Clear();
        var publish = new { topic = "chat.vote", eventId = "e1", data = new { n = 1 } };
        // The publisher is answered with accepted, and the subscriber gets a bus.event naming
        // instance b as the source.
        Assert.True(Payload(Send(publisher, published, "demo", "b", "bus.publish", publish)).GetProperty("accepted").GetBoolean());
        Assert.Equal(("bus.event", "b", 1), (Type(heard[0]), Payload(heard[0]).GetProperty("sourceInstanceId").GetString(),
            Payload(heard[0]).GetProperty("data").GetProperty("n").GetInt32()));
        // Publishing the same eventId again is rejected and reaches no subscriber.
        Assert.Equal("request_rejected", Payload(Send(publisher, published, "demo", "b", "bus.publish", publish)).GetProperty("code").GetString());
        Assert.Single(heard);
    }

    [Fact]
    public void EventFactoryTurnsTikTokEventsAndServicePayloadsIntoPluginEvents()
    {
        var at = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var chat = PluginGiftEventFactory.FromTikTok(new ChatEvent("s", "r1", at, "c1", "u1", "Ann", "hi"), "host");
        // Event fields mix snake_case host fields with PascalCase message fields.
        Assert.Equal(("tiktok", "host", "c1", "u1", "hi"), (chat.GetProperty("platform").GetString(), chat.GetProperty("anchor_tiktok_id").GetString(),
            chat.GetProperty("message_id").GetString(), chat.GetProperty("Uid").GetString(), chat.GetProperty("Content").GetString()));
        Assert.Equal(7, PluginGiftEventFactory.FromTikTok(new LikeEvent("s", "r1", at, "u1", "Ann", 7), "host").GetProperty("LikeCount").GetInt64());
        var gift = PluginGiftEventFactory.FromTikTok(new GiftEvent("s", "r1", at, "m1", "u1", "Ann", "5655", "Rose", 3, 1), "host");
        Assert.Equal(("5655", 3L, "r1"), (gift.GetProperty("gift_id").GetString(), gift.GetProperty("gift_count").GetInt64(), gift.GetProperty("room_id").GetString()));

        Assert.True(PluginGiftEventFactory.TryFromAlvaZo(JsonSerializer.SerializeToElement(new
        {
            Type = 4,
            Data = new { MsgId = "m1", GiftId = "5655", GiftCount = 2, GiftPrice = 1, TimeSpan = 1_700_000_000_000, GiftImage = new { url = "x" } },
        }), out var relayed));
        // The relayed millisecond TimeSpan 1_700_000_000_000 gives T of 1_700_000_000 seconds, the
        // same instant as at. The GiftImage object is kept as a JSON string.
        Assert.Equal(("alvazo", "m1", 2L, 1_700_000_000_000, """{"url":"x"}""", at),
            (relayed.GetProperty("platform").GetString(), relayed.GetProperty("MsgId").GetString(), relayed.GetProperty("GiftCount").GetInt64(),
                relayed.GetProperty("TimeSpan").GetInt64(), relayed.GetProperty("GiftImage").GetString(), relayed.GetProperty("T").GetDateTimeOffset()));
        Assert.True(PluginGiftEventFactory.TryChatFromAlvaZo(JsonSerializer.SerializeToElement(new { Type = 2, Data = new { Content = "hi" } }), out var relayedChat));
        // A relayed chat with no TimeSpan gets a JSON null there.
        Assert.Equal(JsonValueKind.Null, relayedChat.GetProperty("TimeSpan").ValueKind);
        Assert.True(PluginGiftEventFactory.TryLikeFromAlvaZo(JsonSerializer.SerializeToElement(new { Type = 3, Data = new { LikeCount = 9 } }), out var relayedLike));
        Assert.Equal(9, relayedLike.GetProperty("LikeCount").GetInt64());
        // The gift parser refuses a type-2 message.
        Assert.False(PluginGiftEventFactory.TryFromAlvaZo(JsonSerializer.SerializeToElement(new { Type = 2, Data = new { } }), out _));
    }

    [Fact]
    public async Task CatalogueFromTheHandlerInstallsAVerifiedPackageAndRefusesBadOnes()
    {
        var package = new MemoryStream();
        // The stream is left open so that its bytes can be read after the archive is closed.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in new[] { ("manifest.json", """{"schemaVersion":3,"id":"demo","name":"Demo","version":"1.0.0","settingsEntry":"settings.html","overlayEntry":"overlay.html","coverEntry":"cover.png"}"""), ("settings.html", "<p>") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        var bytes = package.ToArray();
        // The catalogue hash is uppercase hex of the exact package bytes.
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        // The package URL is relative, and sizeBytes is the real length.
        var catalog = $$$"""{"plugins":[{"id":"demo","name":"Demo","version":"1.0.0","stableVersionId":"s1","description":"","coverUrl":"cover.png","minHostVersion":"","package":{"url":"packages/demo.zip","sha256":"{{{sha}}}","sizeBytes":{{{bytes.Length}}} }}]}""";
        var handler = new Handler(request => request.RequestUri!.AbsolutePath == "/catalog.json"
            ? new StringContent(catalog, Encoding.UTF8, "application/json")
            : new ByteArrayContent(bytes));
        var service = new PluginInstallationService(_folder.FullName, handler);

        var item = Assert.Single((await service.GetCatalogAsync()).Plugins);
        // The relative URL resolves to /packages/demo.zip on the catalogue's host.
        Assert.Equal(((long)bytes.Length, "/packages/demo.zip"), (item.Package.Size, PluginInstallationService.CatalogResourceUri(item.Package.Url).AbsolutePath));
        // A compatible plugin that is not installed offers Download.
        Assert.Equal(PluginCardAction.Download, PluginCardState.Resolve(item.StableVersionId, null, false, PluginInstallationService.IsCompatible(item)).Action);
        var progress = new List<PluginDownloadProgress>();
        var manifest = await service.InstallAsync(item, new SyncProgress(progress.Add));
        // The last progress report is 100 percent, and the installed manifest records stable
        // version s1.
        Assert.Equal((100.0, "s1"), (progress[^1].Percentage, manifest.InstalledStableVersionId));
        var installed = Assert.Single(service.GetInstalledPlugins());
        // A matching stable version opens settings; a different catalogue version, s2, offers
        // Update.
        Assert.Equal(PluginCardAction.OpenSettings, PluginCardState.Resolve("s1", installed.InstalledStableVersionId, true, true).Action);
        Assert.Equal(PluginCardAction.Update, PluginCardState.Resolve("s2", installed.InstalledStableVersionId, true, true).Action);
        Assert.True(File.Exists(service.ResolveInstalledEntry(installed, "settings.html")));
        // An entry path that climbs out of the plugin folder is refused.
        Assert.Throws<InvalidDataException>(() => service.ResolveInstalledEntry(installed, "../demo.version"));
        // A plain http URL is refused as a catalogue resource.
        Assert.Throws<InvalidDataException>(() => PluginInstallationService.CatalogResourceUri("http://plain.example/a.zip"));

        var newer = item with { StableVersionId = "s2" };
        // Installs are refused when the size is one byte too large or too small, or when the hash
        // does not match.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(newer with { Package = item.Package with { Size = bytes.Length + 1 } }, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(newer with { Package = item.Package with { Size = bytes.Length - 1 } }, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(newer with { Package = item.Package with { Sha256 = new string('0', 64) } }, null));
        // The failed updates leave the s1 install in place.
        Assert.Equal("s1", service.GetInstalled("demo")!.InstalledStableVersionId);
        // Only the plugin folder and its version file remain, with no leftover download files.
        Assert.Equal(new[] { "demo", "demo.version" }, _folder.EnumerateFileSystemInfos().Select(entry => entry.Name).Order());
    }

    /// <summary>
    /// A fake transport that answers every request with 200 and the content chosen from the
    /// request.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpContent> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = respond(request) });
    }

    /// <summary>
    /// Reports on the calling thread, so the list is complete when InstallAsync returns, unlike
    /// Progress&lt;T&gt;, which posts its callbacks.
    /// </summary>
    private sealed class SyncProgress(Action<PluginDownloadProgress> report) : IProgress<PluginDownloadProgress>
    {
        public void Report(PluginDownloadProgress value) => report(value);
    }
}
