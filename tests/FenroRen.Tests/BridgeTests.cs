/*
 * Drives the reader's page-to-host bridge through ReaderHost.Call and checks the JSON reply shape:
 * an outer object with ok and result, where a refused or unknown call puts its own ok flag and
 * message inside result.
 */
using System.Text.Json;
using Xunit;

namespace FenroRen.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void InitAnswersWithDeviceIdAndVersion()
        {
            JsonElement reply = ReaderHost.Call("init");
            Assert.True(reply.GetProperty("ok").GetBoolean());
            JsonElement result = reply.GetProperty("result");
            Assert.Equal("v2.8.375w", result.GetProperty("version").GetString());
            Assert.StartsWith("PP-", result.GetProperty("sessionDeviceId").GetString());
        }

        [Fact]
        public void UnknownMethodIsAnsweredAsUnsupported()
        {
            // An unknown method still gets an ordinary reply; the refusal is inside result, and
            // its message is expected to name the method that was asked for.
            JsonElement result = ReaderHost.Call("noSuchMethod").GetProperty("result");
            Assert.False(result.GetProperty("ok").GetBoolean());
            Assert.Contains("noSuchMethod", result.GetProperty("message").GetString());
        }

        [Fact]
        public void PageMessagesReachTheBridgeAndSyncWindowsTimeNamesItsFields()
        {
            Assert.Equal(JsonValueKind.Array, ReaderHost.Call("listBooks").GetProperty("result").ValueKind);
            JsonElement sync = ReaderHost.Call("syncWindowsTime").GetProperty("result");
            // Whether the time sync succeeds depends on the machine, so the test checks only that
            // ok is a boolean and that message is present.
            Assert.Contains(sync.GetProperty("ok").ValueKind, new[] { JsonValueKind.True, JsonValueKind.False });
            Assert.False(string.IsNullOrEmpty(sync.GetProperty("message").GetString()));
        }
    }
}
