/*
 * Tests for the DRADEREX input mapping: text round trips of key, controller button and axis
 * mappings, and the button and axis events of the polling thread. xUnit builds a fresh instance
 * for each test. The constructor attaches a virtual gamepad with two buttons and an X axis, then
 * starts the mapping system with callbacks that push event strings into a blocking queue. Dispose
 * stops the system before detaching the pad. Next waits up to five seconds for each event, so a
 * missing event fails the test rather than hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using DRADEREX;
using SharpDX.DirectInput;
using Xunit;

public class InputMappingTests : IDisposable
{
    readonly VirtualController pad = new VirtualController("Pad", Guid.NewGuid(), DeviceType.Gamepad, 2, ObjectGuid.XAxis);
    readonly BlockingCollection<string> events = new BlockingCollection<string>();

    public InputMappingTests()
    {
        // The pad is attached before the system starts so that it is among the devices the system
        // is started with.
        pad.Attach();
        InputMappingSystem.InitializeInputMappingSystem(
            (joystick, button, pressed) => events.Add("button " + joystick + " " + button + " " + pressed),
            (joystick, axis, value) => events.Add("axis " + joystick + " " + axis + " " + value), 10, 1024);
    }

    public void Dispose()
    {
        InputMappingSystem.CleanupInputMappingSystem();
        pad.Detach();
    }

    [Fact]
    public void KeyCombinationRoundTripsAndKeepsItsLimits()
    {
        var mapping = new KeyButtonMappingInstance();
        mapping.LoadFromDataString("key:ctrl+vk_numpad1");
        Assert.Equal("ctrl+num_1", mapping.GenerateHumanReadableString());
        Assert.Equal("key:ctrl+vk_numpad1", mapping.GenerateDataString());
        Assert.Equal("ctrl+vk_numpad1", InputMappingSystem.ConvertHumanReadableKeyToVKey("ctrl+num_1"));

        var plain = new KeyButtonMappingInstance();
        // A plain combination takes at most two keys, while a leading modifier allows a third, as
        // the rejected C shows in both cases.
        Assert.True(plain.AddKey(Key.A) && plain.AddKey(Key.B));
        Assert.False(plain.AddKey(Key.C));
        var withShift = new KeyButtonMappingInstance();
        Assert.True(withShift.AddKey(Key.LeftShift) && withShift.AddKey(Key.A) && withShift.AddKey(Key.B));
        Assert.False(withShift.AddKey(Key.C));

        // An unknown key name is dropped on load, so only the recognised keys are written back.
        mapping.LoadFromDataString("key:a+nosuchkey");
        Assert.Equal("key:a", mapping.GenerateDataString());
    }

    [Fact]
    public void ControllerButtonKeepsCommaNamesAndExcludesKeys()
    {
        var mapping = new KeyButtonMappingInstance();
        Assert.True(mapping.AddEvent(Guid.NewGuid(), 3, "Pad, left", "Trigger"));
        Assert.False(mapping.AddKey(Key.A));
        string data = mapping.GenerateDataString();
        // The device name with its comma is not written raw into the data string, yet loading it
        // back restores the name in the readable form.
        Assert.DoesNotContain("Pad, left", data);

        var loaded = new KeyButtonMappingInstance();
        loaded.LoadFromDataString(data);
        Assert.Equal("Pad, left, Trigger", loaded.GenerateHumanReadableString());
        Assert.Equal(data, loaded.GenerateDataString());

        var keys = new KeyButtonMappingInstance();
        keys.AddKey(Key.A);
        // A mapping that already holds a key refuses a controller event, just as the controller
        // mapping above refused a key.
        Assert.False(keys.AddEvent(Guid.NewGuid(), 1, "Pad", "Button 1"));
    }

    [Fact]
    public void ReversedAxisRoundTripsAndBadLinesAreIgnored()
    {
        string guid = Guid.NewGuid().ToString("B");
        // The caret before the axis kind marks the axis as reversed.
        string data = "axis:Pad,Axis 0," + guid + ",^XAxis";
        var mapping = new AxisMappingInstance();
        mapping.LoadFromDataString(data);
        Assert.True(mapping.Reverse);
        Assert.Equal(data, mapping.GenerateDataString());
        Assert.Equal("Pad, Axis 0 (Reverse)", mapping.GenerateHumanReadableString());

        // Without the axis kind field the line is rejected and the mapping is cleared, so it
        // writes an empty data string.
        mapping.LoadFromDataString("axis:Pad,Axis 0," + guid);
        Assert.False(mapping.HasAxis());
        Assert.Equal("", mapping.GenerateDataString());
    }

    [Fact]
    public void PollingReportsButtonsAndLargeAxisMovesUntilCleanup()
    {
        // A move below MinimumDelta, seen in the same pass as the press, must raise nothing
        // before the release does.
        pad.SetAxis(ObjectGuid.XAxis, 1023);
        pad.Buttons[1] = true;
        Assert.Equal("button 0 1 True", Next());
        pad.Buttons[1] = false;
        Assert.Equal("button 0 1 False", Next());
        pad.SetAxis(ObjectGuid.XAxis, 1024);
        Assert.Equal("axis 0 XAxis 1024", Next());

        InputMappingSystem.CleanupInputMappingSystem();
        // The polling thread is read from its private static field through reflection to check
        // that cleanup stopped it; Dispose then calls cleanup a second time.
        var thread = (Thread)typeof(InputMappingSystem).GetField("jsthread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.False(thread.IsAlive);
    }

    string Next()
    {
        string next;
        Assert.True(events.TryTake(out next, 5000), "no event came");
        return next;
    }
}
