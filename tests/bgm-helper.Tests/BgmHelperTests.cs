/*
 * Tests the helper program. It must report its parent's process id at start and print its
 * no-parent message once the parent is gone. CloudMusic.GetPosition asks a local lyric server
 * whether this version can be read, and stores only a download link taken from a well-formed
 * reply.
 */
using System;
using System.IO;
using Xunit;

namespace BGMHelper.Tests
{
    public class BgmHelperTests
    {
        [Fact]
        public void StartsAndEndsAfterItsParent()
        {
            string output = HelperRun.EndsAfterParent(typeof(ToolsHelper).Assembly.Location, Path.GetTempPath());
            Assert.Contains("Start With Parent ProcessId:", output);
            Assert.Contains("未检测到父进程", output);
        }

        [Fact]
        public void CloudMusicPositionAsksWhetherTheVersionCanBeRead()
        {
            using var server = new LyricServer();
            string message = "";
            // An error answer leaves message alone and is asked again next poll.
            server.Bodies["address"] = "not json";
            Assert.Equal(0, CloudMusic.GetPosition(Environment.ProcessId, ref message));
            Assert.Equal("", message);
            // A reply with code 1 and a download link puts the link into message, while the
            // position stays 0.
            server.Bodies["address"] = "{\"code\":1,\"download\":\"https://dl.example/setup.exe\"}";
            Assert.Equal(0, CloudMusic.GetPosition(Environment.ProcessId, ref message));
            Assert.Equal("https://dl.example/setup.exe", message);
            // The request names action "address" and player "cloudmusic", and the version must be
            // four dot-separated numbers.
            Assert.Equal(("address", "cloudmusic"), (server.Last["action"], server.Last["player"]));
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", server.Last["version"]);
        }
    }
}
