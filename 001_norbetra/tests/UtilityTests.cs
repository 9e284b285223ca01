/*
 * Checks two helpers of the harness page code directly, without the server: the formatter for log
 * lines and the named log buffer with its two insertion orders.
 */
using System;
using Utility;
using Xunit;

namespace Harness.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void FormatLogKeepsTheFirstWordOfTheDevice()
        {
            Assert.Equal("12.5 ms - NokiaN92-2.columns: 20", wurfl.formatLog(12.5, "NokiaN92-2", "columns: 20"));
            // devices[0] is expected to be the "current device" entry, which is shortened to its
            // first word.
            Assert.Equal("1 ms - current.columns: 20", wurfl.formatLog(1, wurfl.devices[0], "columns: 20"));
        }

        [Fact]
        public void LogPutsEntriesOnTopOrAtTheEndAndClears()
        {
            Log log = Log.logItem("test");
            Assert.Same(log, Log.logItem("test"));
            log.appendLog("a");
            log.appendLog("b");
            string n = Environment.NewLine;
            // The default position puts each entry on top, followed by a blank line; END appends
            // each entry with a single newline.
            Assert.Equal("b" + n + n + "a" + n + n, log.logString);
            log.clearLog();
            log.appendPosition = Log.AppendPosition.END;
            log.appendLog("a");
            log.appendLog("b");
            Assert.Equal("a" + n + "b" + n, log.logString);
        }
    }
}
