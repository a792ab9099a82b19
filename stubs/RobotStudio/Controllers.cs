// Stand-in for RobotStudio: virtual controllers (system state, RobotWare version, I/O configuration and
// values, RAPID data) and the RobApi through which they are reached. The controller itself is not simulated.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace ABB.Robotics.RobotStudio.Stations
{
	public enum SystemState { Stopped, Starting, Running }

	public class RsIrc5Controller : ProjectObject
	{
		private SystemState _systemState;
		private readonly RobControllerConnection _connection;

		public RsIrc5Controller()
		{
			_connection = new RobControllerConnection(this);
		}

		public SystemState SystemState
		{
			get { return _systemState; }
			set
			{
				_systemState = value;
				ControllerHelper.RaiseControllerStateChanged(this);
			}
		}

		/// <summary>
		/// Fixed at 6.0 unless a host sets it, whereas a real controller reports the RobotWare
		/// version of the system it runs; IsValidRobotWareVersion compares against this value.
		/// </summary>
		public Version RobotWareVersion { get; set; } = new Version(6, 0);

		/// <summary>The I/O signals with their types and values.</summary>
		public RobRetainedIOConfiguration IOConfiguration { get; } = new RobRetainedIOConfiguration();

		/// <summary>RAPID data values by symbol URL.</summary>
		public Dictionary<string, string> RapidData { get; } = new Dictionary<string, string>();

		public RobControllerConnection GetControllerConnection()
		{
			return _connection;
		}
	}

	public class IOEventArgs
	{
		public RsIrc5Controller Ctrl { get; set; }
		public string Signal { get; set; }
		public object Value { get; set; }
	}

	public static class ControllerHelper
	{
		public static event EventHandler ControllerStateChanged;
		public static event Action<IOEventArgs> IOEvent;

		internal static void RaiseControllerStateChanged(RsIrc5Controller controller)
		{
			ControllerStateChanged?.Invoke(controller, EventArgs.Empty);
		}

		internal static void RaiseIOEvent(RsIrc5Controller controller, string signal, object value)
		{
			IOEvent?.Invoke(new IOEventArgs { Ctrl = controller, Signal = signal, Value = value });
		}
	}
}

namespace RobotStudio.Services.RobApi
{
	public enum RobIOSignalType { DigitalInput, DigitalOutput, AnalogInput, AnalogOutput, GroupInput, GroupOutput }

	public enum RobMastershipResource { RwAccess }

	public struct RobIOSignalValue
	{
		public bool IsDigital { get; set; }
		public int DigitalValue { get; set; }
		public double AnalogValue { get; set; }
	}

	/// <summary>The connection to a controller: its I/O, mastership and RAPID data services in one.</summary>
	public class RobControllerConnection
	{
		private readonly RsIrc5Controller _controller;

		internal RobControllerConnection(RsIrc5Controller controller)
		{
			_controller = controller;
		}

		public RobControllerConnection IO => this;
		public RobControllerConnection Mastership => this;
		public RobControllerConnection RobData => this;

		public Task<Retained.RobRetainedIOConfiguration> IOConfiguration => Task.FromResult(_controller.IOConfiguration);

		public RobControllerConnection GetRetained()
		{
			return this;
		}

		public Task<Retained.RobRetainedIOSignal> GetIOSignalProperties(string signal)
		{
			var s = _controller.IOConfiguration.GetSignal(signal);
			return s != null ? Task.FromResult(s) : Task.FromException<Retained.RobRetainedIOSignal>(new ArgumentException("Unknown signal " + signal));
		}

		public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action)
		{
			// The resource is ignored and the action runs at once, with no mastership request or
			// wait as on a real controller, so no call here fails for want of mastership.
			return action();
		}

		public Task SetValue(string symbolUrl, string value)
		{
			// Stores the text as given under the symbol URL, with no check that the symbol exists
			// or that the text fits its RAPID data type, both of which a real controller enforces.
			_controller.RapidData[symbolUrl] = value;
			return Task.FromResult(0);
		}
	}
}

namespace RobotStudio.Services.RobApi.Retained
{
	public class RobRetainedIOSignal
	{
		public RobIOSignalType Type { get; set; }
		public bool IsAnalog => Type == RobIOSignalType.AnalogInput || Type == RobIOSignalType.AnalogOutput;
		private object _value;

		/// <summary>An int for digital and group signals, a double for analog ones.</summary>
		public object Value
		{
			get { return _value; }
			set { _value = ABB.Robotics.RobotStudio.IOSignal.TypedValue(IsAnalog, value); }
		}
		public RobIOSignalValue LogicalValue => new RobIOSignalValue
		{
			IsDigital = !IsAnalog,
			DigitalValue = IsAnalog ? 0 : Convert.ToInt32(Value),
			AnalogValue = Convert.ToDouble(Value)
		};
	}

	public class RobRetainedIOConfiguration
	{
		private readonly Dictionary<string, RobRetainedIOSignal> _signals = new Dictionary<string, RobRetainedIOSignal>();

		public RobRetainedIOSignal Add(string name, RobIOSignalType type)
		{
			return _signals[name] = new RobRetainedIOSignal { Type = type, Value = 0 };
		}

		public RobRetainedIOSignal GetSignal(string name)
		{
			RobRetainedIOSignal signal;
			return _signals.TryGetValue(name, out signal) ? signal : null;
		}
	}
}

namespace RobotStudio.Services.Controller
{
	public static class VcManager
	{
		/// <summary>The configuration of a virtual controller: the stand-in's controller holds its own.</summary>
		public static RsIrc5Controller GetConfigData(RsIrc5Controller controller)
		{
			return controller;
		}
	}
}
