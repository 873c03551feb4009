/*
 * Keeps a saved anchor made of the latest server UTC time, the local UTC time and the monotonic
 * uptime at save, signed with an HMAC, and uses it to judge the device clock. RecordServerUtc
 * writes the anchor through a temp file and a move, and Load re-reads and verifies it on every
 * access; a missing, unreadable or mismatched file yields null, which callers treat as having no
 * anchor. UtcNow derives a floor time from the anchor plus elapsed uptime. IsRollbackDetected
 * compares the raw wall clock against that anchor with a 48-hour tolerance. When the gap is close
 * to a whole 1 to 3 hours, it records the event in memory and rebases every anchor to the current
 * clock. One shared lock serializes the file reads and writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen
{
    /// <summary>
    /// Stores the newest server UTC timestamp returned by the server.
    /// If the computer clock is rolled back later, access is blocked.
    /// Missing canary state is treated as normal first use/online grace.
    /// </summary>
    internal static class TrustedTime
    {
        // Allow normal days offline without letting a user set the clock back long-term.
        private const long ClockToleranceTicks = 1728000000000L; // 48 hours
        /// <summary>
        /// 1,728,000,000,000 ticks is 172,800 seconds, or 48 hours; IsRollbackDetected blocks only
        /// on a gap strictly larger than this.
        /// </summary>
        private const long RollbackToleranceTicks = 1728000000000L; // 48 hours

        /// <summary>
        /// Same 48 hours, used only by IsDeviceClockAccurate when the wall clock is compared with a
        /// freshly fetched server time.
        /// </summary>
        private const long OnlineClockToleranceTicks = 1728000000000L; // 48 hours
        /// <summary>
        /// 9,000,000,000 ticks is 900 seconds, which gives a 30-minute window centred on each of 1,
        /// 2 and 3 hours.
        /// </summary>
        private const long LegacyDstToleranceTicks = 9000000000L; // 900 s either side of whole-hour DST wall-clock shifts

        /// <summary>
        /// The key is derived deterministically from a fixed string, so every run computes the same
        /// key and a file saved earlier still verifies after a restart.
        /// </summary>
        private static readonly byte[] IntegrityKey = CryptoCompat.Sha256(
            Encoding.UTF8.GetBytes("CymeZo.Reader.TrustedTime.v1|8F0C6E2D"));

        /// <summary>
        /// Load takes this lock while the writers already hold it; C# lock is reentrant, so the
        /// nested Load inside RecordServerUtc does not deadlock.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Kept in memory only, so it is null at every process start until MarkIgnoredLegacyDst
        /// sets it.
        /// </summary>
        private static DateTimeOffset? _lastIgnoredLegacyDstUtc;

        private static string StatePath => Path.Combine(AppPaths.AppData, ".trusted_time.dat");

        /// <summary>
        /// Returns the later of the wall clock and the anchor advanced by elapsed uptime. Example:
        /// server 10:00 saved at uptime 1,000,000 ms, now uptime 4,600,000 ms, so the anchor
        /// becomes 11:00; a wall clock reading 09:30 yields 11:00, while one reading 11:05 yields
        /// 11:05.
        /// </summary>
        public static DateTimeOffset UtcNow
        {
            get
            {
                var now = DateTimeOffset.UtcNow;
                var state = Load();
                if (state is null)
                    return now;

                var elapsedTicks = state.ServerUtcTicks;
                var uptime = GetUptimeMilliseconds();
                // A current uptime below the saved one means the counter restarted, typically
                // after a reboot, so no elapsed time is added and the floor is the bare server
                // time.
                if (uptime >= state.UptimeMillisecondsAtSave)
                {
                    var elapsedMilliseconds = uptime - state.UptimeMillisecondsAtSave;
                    // Guard against invalid huge uptime values.
                    if (elapsedMilliseconds >= 0 && elapsedMilliseconds < TimeSpan.FromDays(3650).TotalMilliseconds)
                        elapsedTicks += elapsedMilliseconds * TimeSpan.TicksPerMillisecond;
                }

                var trusted = new DateTimeOffset(elapsedTicks, TimeSpan.Zero);
                return now >= trusted ? now : trusted;
            }
        }

        /// <summary>
        /// True only when the file exists, parses and its MAC matches.
        /// </summary>
        public static bool HasTrustedServerTime() => Load() is not null;

        public static DateTimeOffset? LastServerUtc
        {
            get
            {
                var state = Load();
                return state is null ? null : new DateTimeOffset(state.ServerUtcTicks, TimeSpan.Zero);
            }
        }


        public static DateTimeOffset? LastMandatoryServerCheckUtc
        {
            get
            {
                var state = Load();
                if (state is null) return null;
                // Falls back to the last server time when no mandatory check was ever recorded,
                // for example after a first non-mandatory record, which stores 0.
                var ticks = state.MandatoryServerUtcTicks > 0 ? state.MandatoryServerUtcTicks : state.ServerUtcTicks;
                return ticks <= 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Exceptions are returned as text so the logging calls that embed this summary cannot fail
        /// because of it.
        /// </summary>
        public static string ClockDebugSummary(DateTimeOffset? serverUtc = null)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var trusted = UtcNow;
                var last = LastServerUtc;
                var mandatory = LastMandatoryServerCheckUtc;
                var parts = new System.Collections.Generic.List<string>
                {
                    "wallUtc=" + now.ToString("O"),
                    "trustedUtc=" + trusted.ToString("O"),
                    "lastServerUtc=" + (last?.ToString("O") ?? "-"),
                    "lastMandatoryUtc=" + (mandatory?.ToString("O") ?? "-"),
                    "uptimeMs=" + GetUptimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                if (serverUtc.HasValue)
                {
                    var diff = (now - serverUtc.Value.ToUniversalTime()).Duration();
                    parts.Add("serverUtc=" + serverUtc.Value.ToUniversalTime().ToString("O"));
                    parts.Add("serverDiffSeconds=" + ((long)diff.TotalSeconds).ToString(CultureInfo.InvariantCulture));
                    // Reports whether the gap falls in the 1 to 3 hour window that
                    // IsDeviceClockAccurate also accepts.
                    parts.Add("legacyDstWindow=" + IsLegacyOneHourDstOffset(diff.Ticks).ToString());
                }
                return string.Join(" | ", parts);
            }
            catch (Exception ex) { return "clockDebugFailed=" + ex.Message; }
        }
        /// <summary>
        /// Example: last mandatory check at 10:00 with an interval of 3,600,000 ms is due at 11:00.
        /// Because the comparison uses UtcNow, setting the wall clock back within the same boot
        /// does not postpone it.
        /// </summary>
        public static bool IsOnlineCheckDue(long intervalMilliseconds)
        {
            var state = Load();
            if (state is null)
                return true;

            // ALWAYS_REQUIRE_SERVER disables normal interval caching.
            if (intervalMilliseconds <= 0)
                return true;

            // Same fallback as LastMandatoryServerCheckUtc.
            var baseTicks = state.MandatoryServerUtcTicks > 0 ? state.MandatoryServerUtcTicks : state.ServerUtcTicks;
            var lastAuthoritativeServer = new DateTimeOffset(baseTicks, TimeSpan.Zero);
            var dueAt = lastAuthoritativeServer.AddMilliseconds(intervalMilliseconds);
            return UtcNow >= dueAt;
        }

        public static bool IsRollbackDetected()
        {
            var state = Load();
            if (state is null)
                return false;

            // The raw wall clock is used here, not UtcNow, because UtcNow never falls below the
            // anchor and so could not reveal a rollback.
            var localNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // If the device is still far behind the server time that was accepted, deny.
            var expected = state.ServerUtcTicks;
            var uptime = GetUptimeMilliseconds();
            // Skipped after an uptime reset; then only the second stage, based on saved values,
            // runs.
            if (uptime >= state.UptimeMillisecondsAtSave)
                expected += (uptime - state.UptimeMillisecondsAtSave) * TimeSpan.TicksPerMillisecond;

            // If Windows is an hour ahead of the authoritative server that was just checked, and that exact
            // offset disappears once local/daylight-saving offsets are applied, it is an old Windows clock/DST
            // issue rather than an attempt to use a long trial. Ignore it instead of blocking the reader.
            if (uptime >= state.UptimeMillisecondsAtSave)
            {
                var aheadDeltaTicks = Math.Abs(localNow - expected);
                // Besides returning false, this branch rewrites the saved anchors.
                if (IsLegacyOneHourDstOffset(aheadDeltaTicks))
                {
                    MarkIgnoredLegacyDst("dst-window", aheadDeltaTicks);
                    ResetAnchorsAfterIgnoredLegacyDst("dst-window");
                    return false;
                }

                // Positive when the wall clock trails the expected time. Example: expected 100 h,
                // wall 40 h gives 60 h, which exceeds 48 h, so it is a rollback.
                var behindDeltaTicks = expected - localNow;
                if (behindDeltaTicks > RollbackToleranceTicks)
                {
                    try { RuntimeSafety.LogEvent("TIME_ROLLBACK_DETECTED", "behindSeconds=" + ((long)TimeSpan.FromTicks(behindDeltaTicks).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | " + ClockDebugSummary()); } catch { }
                    return true;
                }
                // A clock running ahead is only logged and never blocks.
                if (aheadDeltaTicks > RollbackToleranceTicks)
                {
                    try { RuntimeSafety.LogEvent("TIME_AHEAD_IGNORED", "aheadSeconds=" + ((long)TimeSpan.FromTicks(aheadDeltaTicks).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | " + ClockDebugSummary()); } catch { }
                }
            }

            // Also check the local UTC value captured when state was saved. If the saved local UTC is
            // ahead of now, the clock was definitely changed backwards.
            var serverDelta = state.ServerUtcTicks - localNow;
            // Positive when the clock now reads earlier than it did at the last save.
            var localSaveDelta = state.LocalUtcTicksAtSave - localNow;
            // Checked on either delta's absolute size, so a 1 to 3 hour gap in either direction is
            // forgiven here as well.
            if (IsLegacyOneHourDstOffset(Math.Abs(serverDelta)) || IsLegacyOneHourDstOffset(Math.Abs(localSaveDelta)))
            {
                var dstDelta = Math.Max(Math.Abs(serverDelta), Math.Abs(localSaveDelta));
                MarkIgnoredLegacyDst("legacy-dst", dstDelta);
                ResetAnchorsAfterIgnoredLegacyDst("legacy-dst");
                return false;
            }
            // Example: saved local 50 h and wall clock 1 h gives 1 + 48 < 50, so a rollback is
            // reported; a wall clock of 2 h gives exactly 50, which is not below 50, so it passes.
            var rollback = localNow + RollbackToleranceTicks < state.ServerUtcTicks
                           || localNow + RollbackToleranceTicks < state.LocalUtcTicksAtSave;
            if (rollback)
            {
                try { RuntimeSafety.LogEvent("TIME_ROLLBACK_DETECTED", "rollbackToServerSeconds=" + ((long)TimeSpan.FromTicks(Math.Abs(serverDelta)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | rollbackToLocalSaveSeconds=" + ((long)TimeSpan.FromTicks(Math.Abs(localSaveDelta)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | " + ClockDebugSummary()); } catch { }
            }
            return rollback;
        }

        /// <summary>
        /// Uses the absolute difference, and returns false if nothing was ignored in this process.
        /// </summary>
        public static bool WasRecentIgnoredLegacyDstWindow(TimeSpan window)
        {
            try
            {
                if (_lastIgnoredLegacyDstUtc is null)
                    return false;
                return (DateTimeOffset.UtcNow - _lastIgnoredLegacyDstUtc.Value).Duration() <= window;
            }
            catch { return false; }
        }

        private static void MarkIgnoredLegacyDst(string source, long deltaTicks)
        {
            try
            {
                // Set before logging so a failure in LogEvent still leaves the timestamp in place.
                _lastIgnoredLegacyDstUtc = DateTimeOffset.UtcNow;
                RuntimeSafety.LogEvent("TIME_ROLLBACK_IGNORED_DST_WINDOW", "source=" + source + " | deltaSeconds=" + ((long)TimeSpan.FromTicks(Math.Abs(deltaTicks)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | " + ClockDebugSummary());
            }
            catch { }
        }

        // Windows can briefly expose an authoritative server time that is one hour away from the local
        // clock during old/incorrect DST transitions. Those anchors are unsafe to keep because later
        // normal local offsets can hide or amplify the one-hour difference. After a legacy DST window is
        // ignored, quietly rebase the anchors to the current local UTC time. This does not grant a new
        // trial; it only stops the stale one-hour anchor from skipping mandatory checks or blocking use.
        private static void ResetAnchorsAfterIgnoredLegacyDst(string source)
        {
            // Failures are only logged, so IsRollbackDetected still returns false even if the
            // rewrite fails.
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppPaths.AppData);
                    var nowUtc = DateTimeOffset.UtcNow;
                    var nowTicks = nowUtc.UtcDateTime.Ticks;
                    // All three tick fields take the current wall clock, and the uptime is
                    // captured now, so later elapsed-time sums start from this reset.
                    var state = new State
                    {
                        ServerUtcTicks = nowTicks,
                        MandatoryServerUtcTicks = nowTicks,
                        LocalUtcTicksAtSave = nowTicks,
                        UptimeMillisecondsAtSave = GetUptimeMilliseconds()
                    };
                    state.Mac = ComputeMac(state);
                    // Writing to a temp file and then moving it means readers never parse a
                    // half-written file; a torn file would also fail the MAC and read as missing.
                    var tmpPath = StatePath + ".tmp";
                    File.WriteAllText(tmpPath, JsonSerializer.Serialize(state), Encoding.UTF8);
                    Compat.MoveFileOverwrite(tmpPath, StatePath);
                }

                RuntimeSafety.LogEvent("TIMEFIX_DST_ANCHORS_RESET", "source=" + source + " | " + ClockDebugSummary());
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("TIMEFIX_DST_ANCHORS_RESET", ex);
            }
        }

        public static bool IsDeviceClockAccurate(DateTimeOffset authoritativeServerUtc, out TimeSpan difference)
        {
            var serverUtc = authoritativeServerUtc.ToUniversalTime();
            var localUtc = DateTimeOffset.UtcNow;
            difference = (localUtc - serverUtc).Duration();
            // Example: a 72-hour gap fails both tests; a gap of 1 h 10 min passes the 48-hour test
            // directly.
            var accurate = difference.Ticks <= OnlineClockToleranceTicks
                           || IsLegacyOneHourDstOffset(difference.Ticks);
            try { RuntimeSafety.LogEvent("TIME_SERVER_COMPARE", "ok=" + accurate.ToString() + " | diffSeconds=" + ((long)difference.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " | " + ClockDebugSummary(serverUtc)); } catch { }
            return accurate;
        }

        /// <summary>
        /// Example: 3 h 14 min is 840 s from 3 h, so true; 3 h 16 min is 960 s away, so false; 1.5
        /// h is 1,800 s from both 1 h and 2 h, so false.
        /// </summary>
        private static bool IsLegacyOneHourDstOffset(long ticks)
        {
            // Common legacy Windows DST/timezone offsets: exactly 1,2 or 3 hours.
            // Keep this narrow: only whole-hour offsets within a short tolerance are ignored.
            for (var h = 1; h <= 3; h++)
            {
                var delta = Math.Abs(ticks - TimeSpan.FromHours(h).Ticks);
                if (delta <= LegacyDstToleranceTicks)
                    return true;
            }
            return false;
        }

        public static void RecordServerUtc(DateTimeOffset serverUtc)
        {
            // Every call through this overload also refreshes the mandatory-check time.
            RecordServerUtc(serverUtc, mandatoryCheck: true);
        }

        /// <summary>
        /// A non-mandatory record keeps the previous mandatory time, or 0 when there is no valid
        /// previous state.
        /// </summary>
        public static void RecordServerUtc(DateTimeOffset serverUtc, bool mandatoryCheck)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppPaths.AppData);
                var previous = Load();
                // Converted to UTC ticks so the caller's offset does not change the stored value.
                var serverTicks = serverUtc.ToUniversalTime().UtcDateTime.Ticks;
                var state = new State
                {
                    ServerUtcTicks = serverTicks,
                    MandatoryServerUtcTicks = mandatoryCheck ? serverTicks : (previous?.MandatoryServerUtcTicks ?? 0),
                    LocalUtcTicksAtSave = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                    UptimeMillisecondsAtSave = GetUptimeMilliseconds()
                };
                // The MAC covers the four tick fields, so it must be computed after they are set.
                state.Mac = ComputeMac(state);

                var tmpPath = StatePath + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(state), Encoding.UTF8);
                Compat.MoveFileOverwrite(tmpPath, StatePath);
            }
        }

        /// <summary>
        /// Any exception, whether I/O or JSON, returns null just like a missing file. Callers then
        /// see no anchor: UtcNow returns the wall clock, IsRollbackDetected returns false and
        /// IsOnlineCheckDue returns true.
        /// </summary>
        private static State? Load()
        {
            lock (Sync)
            {
                try
                {
                    if (!File.Exists(StatePath))
                        return null;

                    var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath, Encoding.UTF8));
                    if (state is null)
                        return null;

                    var expected = ComputeMac(state);
                    // A null Mac is compared as an empty string, so it never matches the computed
                    // hex.
                    if (!Compat.FixedTimeEquals(Encoding.ASCII.GetBytes(state.Mac ?? ""), Encoding.ASCII.GetBytes(expected)))
                        return null;

                    return state;
                }
                catch
                {
                    return null;
                }
            }
        }

        private static string ComputeMac(State state)
        {
            // The MAC input is the four fields joined by "|" in a fixed order; adding a field to
            // State without including it here leaves that field unprotected.
            var text = string.Format(
                "{0}|{1}|{2}|{3}",
                state.ServerUtcTicks,
                state.MandatoryServerUtcTicks,
                state.LocalUtcTicksAtSave,
                state.UptimeMillisecondsAtSave);

            using (var hmac = new HMACSHA256(IntegrityKey))
            {
                var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
                return CryptoCompat.Hex(mac);
            }
        }

        /// <summary>
        /// Compat.TickCount64 is used as the 64-bit millisecond uptime that every elapsed-time
        /// calculation depends on.
        /// </summary>
        private static long GetUptimeMilliseconds()
        {
            // Do not use Environment.TickCount here. It overflows after about 24.9 days,
            // and that old reset could create a false rollback/tamper block.
            return Compat.TickCount64();
        }

        /// <summary>
        /// Serialized to JSON by property name, so renaming a property makes existing files
        /// deserialize with zeros, fail the MAC and read as missing.
        /// </summary>
        private sealed class State
        {
            public long ServerUtcTicks { get; set; }
            public long MandatoryServerUtcTicks { get; set; }
            public long LocalUtcTicksAtSave { get; set; }
            public long UptimeMillisecondsAtSave { get; set; }
            public string Mac { get; set; } = "";
        }
    }
}
