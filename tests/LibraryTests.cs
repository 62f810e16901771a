/*
 * Exercises the support library directly: an interlocked button list on an Extension owner,
 * SOLNOTECAnalog stepping and ramping on timers, byte and hex-escape conversion, hex dumps, and
 * file helpers in a fresh temporary directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Virtual.Pool;
using SOLNOTEC.Support;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void InterlockKeepsOneButtonOnAndSelectsByLabel()
    {
        Extension owner = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
        // Three labels give Mode1 to Mode3 as actions and boolean properties on the owner.
        // Pressing Mode2 selects the second label, Spa, and turns the other two off.
        var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "Modes", buttons = { "Pool", "Spa", "Off" } }, "Mode", 3);
        owner.Actions["Mode2"]("");
        Assert.Equal("Spa", list.Current);
        Assert.Equal(new[] { false, true, false }, new[] { "Mode1", "Mode2", "Mode3" }.Select(x => ((SOLNOTECProperty<bool>)owner.Properties[x]).Value));
        list.setMode("Off");
        // The unknown label is ignored, so Off stays current and Mode3 is the only one on.
        list.setMode("Unknown");
        Assert.Equal("Off", list.Current);
        Assert.True(((SOLNOTECProperty<bool>)owner.Properties["Mode3"]).Value);
        Assert.False(((SOLNOTECProperty<bool>)owner.Properties["Mode2"]).Value);
    }

    [Fact]
    public void AnalogRaisesAndLowersStepByStepToItsLimits()
    {
        // Raise notifies 1 first and then only rising values up to Max 5. Lower goes down to Min
        // 2, and a second Lower stays at 2.
        var analog = new SOLNOTECAnalog { Min = 2, Max = 5, startTimer = 1, incrementTimer = 10 };
        // A ConcurrentQueue is used because onAnalog fires on timer threads while the test reads
        // the queue.
        var seen = new ConcurrentQueue<ushort>();
        analog.onAnalog += seen.Enqueue;
        analog.Raise(true);
        Assert.True(SpinWait.SpinUntil(() => seen.LastOrDefault() == 5, 3000));
        Assert.Equal(1, seen.First());
        Assert.Equal(seen.OrderBy(x => x), seen);
        analog.Lower(true);
        Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 2, 3000));
        analog.Lower(true);
        Assert.Equal(2, analog.uShortValue);
    }

    [Fact]
    public void AnalogRampsToItsTargetAndNotifiesUpdates()
    {
        var analog = new SOLNOTECAnalog();
        ushort last = 0;
        analog.onAnalog += x => last = x;
        // updateAnalog notifies at once. Ramp reaches its target over time, both upward and
        // downward.
        analog.updateAnalog(40);
        Assert.Equal(40, last);
        analog.Ramp(48);
        Assert.True(SpinWait.SpinUntil(() => last == 48, 5000));
        analog.Ramp(45);
        Assert.True(SpinWait.SpinUntil(() => last == 45, 5000));
    }

    [Fact]
    public void CopyRoundTripsBytesAndDecodesHexEscapes()
    {
        byte[] bytes = { 0, 65, 200, 255 };
        Assert.Equal(bytes, SOLNOTECCopy.StringToBytes(SOLNOTECCopy.BytesToString(bytes)));
        // \x41, \x0d and \x0A decode to A, CR and LF whatever the case of the hex digits. \xZ1 is
        // not hex and the trailing \x4 has one digit, so both stay as text.
        Assert.Equal("A\r\n\\xZ1\\x4", SOLNOTECCopy.ToBinaryString("\\x41\\x0d\\x0A\\xZ1\\x4"));
    }

    [Fact]
    public void DumpWrapsEveryTwentyBytes()
    {
        string hex = SOLNOTECDump.Hex("> ", Enumerable.Range(1, 41).Select(x => (byte)x).ToArray());
        // Rows are split on the literal text \x0D\x0A. 41 bytes give rows of 20, 20 and 1, and the
        // last row (byte 41, hex 29) carries no prefix.
        string[] rows = hex.Split("\\x0D\\x0A");
        Assert.Equal(3, rows.Length);
        Assert.Equal("> 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10 11 12 13 14", rows[0]);
        Assert.Equal("29", rows[2]);
        // An empty input gives the prefix alone.
        Assert.Equal("> ", SOLNOTECDump.Hex("> ", ""));
    }

    [Fact]
    public void FileWritesListsAndDeletes()
    {
        string directory = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid()) + "/";
        // The directory does not exist before the first write. The second write replaces the
        // content, so reading the file gives "two".
        SOLNOTECFile.WriteAtomic(directory, "b.txt", "one");
        SOLNOTECFile.WriteAtomic(directory, "b.txt", "two");
        SOLNOTECFile.SetFlag(directory, "a.flag", true);
        // c.tmp is written directly, and List leaves it out, returning a.flag and b.txt in that
        // order.
        File.WriteAllText(directory + "c.tmp", "partial");
        Assert.Equal("two", File.ReadAllText(directory + "b.txt"));
        Assert.Equal(new[] { "a.flag", "b.txt" }, SOLNOTECFile.List(directory));
        // Clearing the flag removes a.flag and Delete removes b.txt, so List is empty even though
        // c.tmp is still on disk.
        SOLNOTECFile.SetFlag(directory, "a.flag", false);
        SOLNOTECFile.Delete(directory, "b.txt");
        Assert.Empty(SOLNOTECFile.List(directory));
        Directory.Delete(directory, true);
    }
}
