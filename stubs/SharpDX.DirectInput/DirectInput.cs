// Stand-in for SharpDX.DirectInput, written from the calls that DRADEREX and the F86F module make.
// A game controller is a device, so nothing here reads real hardware: GetDevices lists only the
// VirtualController objects that have been attached, and with none attached it lists no devices,
// so the program runs with no controller. A test attaches a virtual controller and sets its button
// and axis values, which GetCurrentState then reports exactly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Joystick,
        Gamepad,
        Driving,
        Flight
    }

    public enum DeviceAxisMode
    {
        Absolute
    }

    /// <summary>
    /// Kinds of device object, compared against DeviceObjectInstance.ObjectType.
    /// </summary>
    public static class ObjectGuid
    {
        public static readonly Guid Button = Guid.NewGuid();
        public static readonly Guid XAxis = Guid.NewGuid();
        public static readonly Guid YAxis = Guid.NewGuid();
        public static readonly Guid ZAxis = Guid.NewGuid();
        public static readonly Guid RxAxis = Guid.NewGuid();
        public static readonly Guid RyAxis = Guid.NewGuid();
        public static readonly Guid RzAxis = Guid.NewGuid();
        public static readonly Guid Slider = Guid.NewGuid();
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
        public DeviceType Type { get; set; }
    }

    public class DeviceObjectId
    {
        public int InstanceNumber { get; set; }
    }

    public class DeviceObjectInstance
    {
        public Guid ObjectType { get; set; }
        public string Name { get; set; }
        public int Offset { get; set; }
        public DeviceObjectId ObjectId { get; set; }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
        public int[] Sliders { get; set; }
    }

    public class DeviceProperties
    {
        public DeviceAxisMode AxisMode { get; set; }
    }

    public class DirectInput : IDisposable
    {
        public IList<DeviceInstance> GetDevices()
        {
            lock (VirtualController.Attached)
            {
                return VirtualController.Attached.Select(c => c.Information).ToList();
            }
        }

        public void Dispose()
        {
        }
    }

    public class Joystick
    {
        readonly VirtualController controller;
        bool acquired;

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            lock (VirtualController.Attached)
            {
                controller = VirtualController.Attached.FirstOrDefault(c => c.Information.InstanceGuid == instanceGuid);
            }
            if (controller == null)
            {
                throw new ArgumentException("No attached device has instance " + instanceGuid);
            }
            Properties = new DeviceProperties();
        }

        public DeviceInstance Information { get { return controller.Information; } }
        public DeviceProperties Properties { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Acquire()
        {
            acquired = true;
        }

        public void Unacquire()
        {
            acquired = false;
        }

        public void Dispose()
        {
            acquired = false;
            IsDisposed = true;
        }

        public IList<DeviceObjectInstance> GetObjects()
        {
            return controller.Objects;
        }

        /// <summary>
        /// Reads the controller's present values; like a real device, it must be acquired first.
        /// </summary>
        public JoystickState GetCurrentState()
        {
            if (!acquired)
            {
                throw new InvalidOperationException("The device is not acquired.");
            }
            return new JoystickState
            {
                Buttons = (bool[])controller.Buttons.Clone(),
                X = controller.GetAxis(ObjectGuid.XAxis),
                Y = controller.GetAxis(ObjectGuid.YAxis),
                Z = controller.GetAxis(ObjectGuid.ZAxis),
                RotationX = controller.GetAxis(ObjectGuid.RxAxis),
                RotationY = controller.GetAxis(ObjectGuid.RyAxis),
                RotationZ = controller.GetAxis(ObjectGuid.RzAxis),
                Sliders = new[] { controller.GetAxis(ObjectGuid.Slider) }
            };
        }
    }

    /// <summary>
    /// A controller that a test plugs in: its buttons are objects numbered from 0, and each axis
    /// kind given (an ObjectGuid axis) is one axis object, named after its position.
    /// </summary>
    public class VirtualController
    {
        internal static readonly List<VirtualController> Attached = new List<VirtualController>();
        readonly Dictionary<Guid, int> axes = new Dictionary<Guid, int>();

        public VirtualController(string name, Guid instanceGuid, DeviceType type, int buttons, params Guid[] axisKinds)
        {
            Information = new DeviceInstance { InstanceName = name, InstanceGuid = instanceGuid, Type = type };
            Buttons = new bool[buttons];
            Objects = new List<DeviceObjectInstance>();
            for (int i = 0; i < buttons; i++)
            {
                AddObject(ObjectGuid.Button, "Button " + i, i);
            }
            for (int i = 0; i < axisKinds.Length; i++)
            {
                axes[axisKinds[i]] = 0;
                AddObject(axisKinds[i], "Axis " + i, i);
            }
        }

        public DeviceInstance Information { get; private set; }
        /// <summary>
        /// Pressed state of each button, set by the test.
        /// </summary>
        public bool[] Buttons { get; private set; }
        internal List<DeviceObjectInstance> Objects { get; private set; }

        public void Attach()
        {
            lock (Attached)
            {
                Attached.Add(this);
            }
        }

        public void Detach()
        {
            lock (Attached)
            {
                Attached.Remove(this);
            }
        }

        public void SetAxis(Guid kind, int value)
        {
            lock (axes)
            {
                if (!axes.ContainsKey(kind))
                {
                    throw new ArgumentException("The controller has no such axis.");
                }
                axes[kind] = value;
            }
        }

        internal int GetAxis(Guid kind)
        {
            lock (axes)
            {
                int value;
                axes.TryGetValue(kind, out value);
                return value;
            }
        }

        void AddObject(Guid kind, string name, int instance)
        {
            Objects.Add(new DeviceObjectInstance
            {
                ObjectType = kind,
                Name = name,
                Offset = Objects.Count,
                ObjectId = new DeviceObjectId { InstanceNumber = instance }
            });
        }
    }
}
