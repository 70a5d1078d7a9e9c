/*
 * Checks that a request frame survives a JSON round trip with its kind, path, headers and body
 * intact, that a ping serialises to its kind alone, and that unparseable text yields null instead
 * of throwing.
 */
using System.Text;
using BrineZo.RelayProtocol;
using Xunit;

namespace BrineZo.Tests;

public class RelayFrameTests
{
    [Fact]
    public void Request_frame_round_trips_through_json()
    {
        var body = Encoding.UTF8.GetBytes("{\"amount\":100}");
        var frame = new RelayFrame(RelayFrame.KindRequest, "7", "POST", "/api/voucher?x=1",
            new Dictionary<string, string> { ["X-Mt-Device"] = "d1" }, RelayFrame.Encode(body));

        // The body is compared as bytes after Encode on the way in and BodyBytes on the way out,
        // so both encodings must agree.
        var back = RelayFrame.FromJson(frame.ToJson());

        Assert.NotNull(back);
        Assert.Equal("req", back!.Kind);
        Assert.Equal("/api/voucher?x=1", back.Path);
        Assert.Equal("d1", back.Headers!["X-Mt-Device"]);
        Assert.Equal(body, back.BodyBytes());
    }

    [Fact]
    public void Ping_writes_only_its_kind_and_garbage_reads_as_null()
    {
        Assert.Equal("{\"kind\":\"ping\"}", new RelayFrame(RelayFrame.KindPing).ToJson());
        Assert.Null(RelayFrame.FromJson("not json"));
    }
}
