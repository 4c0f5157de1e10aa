/*
 * Tests the overlay's line protocol. It parses pipe commands into forward, set-bounds or skip,
 * derives the model folder named by a virtual-live update, and reduces page messages to the output
 * lines the app reads.
 */
using RalnoVik.Overlay;

namespace Barrage.Overlay.Tests;

public class OverlayLineTests
{
    [Fact]
    public void A_pipe_line_is_forwarded_applied_as_bounds_or_skipped()
    {
        // Forward holds the inner message object as JSON text.
        var forward = Assert.IsType<OverlayPipeCommand.Forward>(OverlayPipeCommand.Parse("""{"type":"message","message":{"type":"gift.play","giftCount":3}}"""));
        Assert.Equal("""{"type":"gift.play","giftCount":3}""", forward.MessageJson);
        // ownerHwnd 1715004 is 0x1A2B3C in hex.
        Assert.Equal(
            new OverlayPipeCommand.SetBounds(-1920, 40, 450, 800, 0x1A2B3C),
            OverlayPipeCommand.Parse("""{"type":"set-window-bounds","payload":{"x":-1920,"y":40,"width":450,"height":800,"ownerHwnd":1715004}}"""));
        // A message that isn't an object, bounds without a height, and broken JSON are all skipped
        // rather than thrown.
        Assert.IsType<OverlayPipeCommand.Skip>(OverlayPipeCommand.Parse("""{"type":"message","message":"gift.play"}"""));
        Assert.IsType<OverlayPipeCommand.Skip>(OverlayPipeCommand.Parse("""{"type":"set-window-bounds","payload":{"x":1,"y":2,"width":3}}"""));
        Assert.IsType<OverlayPipeCommand.Skip>(OverlayPipeCommand.Parse("""{"type":"message","message":{"""));
    }

    [Fact]
    public void A_virtual_live_update_names_its_model_folder_for_the_model_host()
    {
        var forward = Assert.IsType<OverlayPipeCommand.Forward>(OverlayPipeCommand.Parse("""{"type":"message","message":{"type":"virtual-live.update","state":{"modelPath":"Models/rattan/rattan.model3.json"}}}"""));
        // The folder is the directory part of modelPath, built with the platform's separator.
        Assert.Equal(Path.Combine("Models", "rattan"), forward.ModelFolder);
    }

    [Fact]
    public void The_page_messages_the_app_reads_become_output_lines_and_others_none()
    {
        // Only the fields the app reads are kept, so extra is dropped.
        Assert.Equal("""{"type":"ready"}""", OverlayPageMessage.ToOutputLine("""{"type":"ready","extra":1}"""));
        // Fields come out in a fixed order whatever order the input used.
        Assert.Equal(
            """{"type":"plugin.state","pluginId":"pk","instanceId":"","userInitiated":true,"visible":false,"locked":true}""",
            OverlayPageMessage.ToOutputLine("""{"locked":true,"visible":false,"userInitiated":true,"instanceId":"","pluginId":"pk","type":"plugin.state"}"""));
        // Page message types the app doesn't read give null.
        Assert.Null(OverlayPageMessage.ToOutputLine("""{"type":"plugin.remove","pluginId":"pk"}"""));
        Assert.Null(OverlayPageMessage.ToOutputLine("""{"type":"debug","text":"x"}"""));
    }
}
