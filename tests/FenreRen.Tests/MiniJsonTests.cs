/*
 * Checks MiniJson's parser and its lookup helpers, which read a typed value from a parsed object
 * by key and return the caller's default when the key is missing.
 */
using FenreRen.Core.Netease;
using Xunit;

namespace FenreRen.Tests
{
    public class MiniJsonTests
    {
        [Fact]
        public void Parses_nested_values_and_reads_with_defaults()
        {
            var root = MiniJson.AsObject(MiniJson.Parse("{\"progress\":{\"title\":\"A\\u4e2d\",\"positionMs\":1500.5,\"playing\":true,\"lyricsLines\":[{\"timeMs\":0,\"text\":\"x\"}],\"gone\":null}}"));
            var p = MiniJson.Dict(root, "progress");
            Assert.Equal("A中", MiniJson.Str(p, "title", ""));
            Assert.Equal(1500.5, MiniJson.Dbl(p, "positionMs", 0));
            Assert.True(MiniJson.Bool(p, "playing", false));
            Assert.Single(MiniJson.List(p, "lyricsLines"));
            Assert.Null(MiniJson.Str(p, "gone", null));
            Assert.Equal(7, MiniJson.Dbl(p, "missing", 7));
            // A key whose value is null gives a null object. Malformed text makes Parse return
            // null instead of throwing, and the helpers accept a null object and return the
            // default.
            Assert.Null(MiniJson.Dict(MiniJson.AsObject(MiniJson.Parse("{\"progress\":null}")), "progress"));
            Assert.Null(MiniJson.Parse("{broken"));
            Assert.Equal("d", MiniJson.Str(null, "x", "d"));
        }
    }
}
