// Stand-in for RobotStudio: the simulator settings and events, simulation configurations with their event
// tables, and the simulation and data recorders. Only what the simulation services call, plus what a host needs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ABB.Robotics.Math;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
	public enum SimulationState { Closed, ReadyToRun, Running, Paused, Stopping, Stopped, Closing }

	public enum VirtualTimeMode { TimeSlice, VirtualTimeSyncedWithRealTime }

	public static class Simulator
	{
		private static SimulationConfiguration _activeConfiguration;

		public static event EventHandler ActiveConfigurationChanged;

		public static SimulationConfiguration ActiveConfiguration
		{
			get { return _activeConfiguration; }
			set
			{
				_activeConfiguration = value;
				ActiveConfigurationChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		/// <summary>The simulation step in ms.</summary>
		public static int Resolution { get; set; } = 24;
		public static double SimulationSpeed { get; set; } = 1.0;
		public static bool FullSpeed { get; set; }
		public static bool RecordingEnabled { get; set; }
		/// <summary>ms that the actors may take for one step.</summary>
		public static int SimulationStepTimeout { get; set; } = 5000;

		public static SimulationState State => ApiServices.Simulator?.SimulatorState ?? SimulationState.Stopped;
	}

	/// <summary>Raises the simulator's events for the simulator service.</summary>
	public static class StationsHelper
	{
		public static event EventHandler SimulatorStateChanged;
		public static event EventHandler<double> SimulatorTick;
		public static event Func<EventTableTrigger, uint, bool> SimulatorEvaluateTrigger;
		public static event Action<EventTableAction, uint> SimulatorExecuteAction;

		public static void RaiseSimulatorStateChanged()
		{
			SimulatorStateChanged?.Invoke(null, EventArgs.Empty);
		}

		public static void RaiseSimulatorTick(double simTime)
		{
			SimulatorTick?.Invoke(null, simTime);
		}

		/// <summary>Asks the host whether a custom trigger holds.</summary>
		public static bool RaiseSimulatorEvaluateTrigger(EventTableTrigger trigger, uint simTime)
		{
			return SimulatorEvaluateTrigger != null && SimulatorEvaluateTrigger(trigger, simTime);
		}

		public static void RaiseSimulatorExecuteAction(EventTableAction action, uint simTime)
		{
			SimulatorExecuteAction?.Invoke(action, simTime);
		}
	}

	/// <summary>Records the simulation times set between Start and Stop.</summary>
	public static class SimRecorder
	{
		private static readonly List<double> _times = new List<double>();

		public static bool IsRecording { get; private set; }

		/// <summary>The times of the last recording that was stopped.</summary>
		public static double[] LastRecording { get; private set; } = new double[0];

		public static void Start()
		{
			_times.Clear();
			IsRecording = true;
		}

		public static void SetTime(double simTime)
		{
			if (IsRecording)
				_times.Add(simTime);
		}

		public static void Stop()
		{
			IsRecording = false;
			LastRecording = _times.ToArray();
		}

		public static void Clear()
		{
			_times.Clear();
		}
	}

	public class DataRecorderSample
	{
		public string Source { get; set; }
		public double Time { get; set; }
		public object[] Values { get; set; }
	}

	/// <summary>RobotStudio's data recorder: its sources write samples to it while it records.</summary>
	public static class DataRecorder
	{
		public static List<string> Sources { get; } = new List<string>();
		public static List<DataRecorderSample> Samples { get; } = new List<DataRecorderSample>();
		public static bool IsRecording { get; private set; }

		public static void Start()
		{
			Samples.Clear();
			IsRecording = true;
		}

		public static void Stop()
		{
			IsRecording = false;
		}

		public static void Write(string source, double time, params object[] values)
		{
			if (IsRecording && Sources.Contains(source))
				Samples.Add(new DataRecorderSample { Source = source, Time = time, Values = values });
		}
	}

	public class SimulationConfiguration : ProjectObject
	{
		public SimulationConfiguration()
		{
			EventTable = Adopt(new EventTable());
			SimulatedObjects.CollectionChanged += (s, e) => RaiseProjectObjectChanged(this, ProjectObjectChangeType.PropertyChanged);
		}

		public ObservableCollection<ProjectObject> SimulatedObjects { get; } = new ObservableCollection<ProjectObject>();
		public VirtualTimeMode VirtualTimeMode { get; set; }
		public EventTable EventTable { get; }
	}

	public enum EventActivationMode { Always, Simulator }
	public enum EventLogicOperator { And, Or, Not, True, Timer }
	public enum EventRelationalOperator { None, Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual }

	public class EventTable : ProjectObject
	{
		public EventTable()
		{
			EventTableEntries = new ProjectObjectCollection<EventTableEntry>(this);
		}

		public ProjectObjectCollection<EventTableEntry> EventTableEntries { get; }
	}

	public class EventTableEntry : ProjectObject
	{
		public EventTableEntry()
		{
			EventTableActions = new ProjectObjectCollection<EventTableAction>(this);
		}

		public EventActivationMode EventActivationMode { get; set; } = EventActivationMode.Simulator;
		public EventTableTrigger EventTableTrigger { get; set; }
		public ProjectObjectCollection<EventTableAction> EventTableActions { get; }
		/// <summary>Runs one action per firing, in turn.</summary>
		public bool Cyclic { get; set; }
	}

	public class EventTableTrigger : ProjectObject
	{
		/// <summary>When it last fired, as an OLE automation date.</summary>
		public double TimeStamp { get; set; }
	}

	public class EventTableTriggerIO : EventTableTrigger
	{
		/// <summary>The owner of the signal: the station, a smart component or a controller.</summary>
		public ProjectObject Controller { get; set; }
		public new string Name { get; set; }
		public object Value { get; set; }
		public EventRelationalOperator Operator { get; set; }
	}

	public class EventTableTriggerLogic : EventTableTrigger
	{
		public EventLogicOperator Operator { get; set; }
		public EventTableTrigger Operand1 { get; set; }
		public EventTableTrigger Operand2 { get; set; }
		/// <summary>Seconds, for the Timer operator.</summary>
		public double Delay { get; set; }
	}

	public class EventTableTriggerCollision : EventTableTrigger
	{
		public CollisionSet CollisionSet { get; set; }
		public CollisionEvent CollisionEventType { get; set; }
	}

	public class EventTableTriggerCustom : EventTableTrigger
	{
	}

	public class EventTableAction : ProjectObject
	{
	}

	public class EventTableActionCustom : EventTableAction
	{
	}

	public class EventTableActionIO : EventTableAction
	{
		public ProjectObject Controller { get; set; }
		public new string Name { get; set; }
		public object Value { get; set; }
	}

	public class EventTableActionAttach : EventTableAction
	{
		public ProjectObject AttachmentParent { get; set; }
		public IAttachableChild AttachmentChild { get; set; }
		public Matrix4 Offset { get; set; }
		public int FlangeIndex { get; set; }
		public bool FindNearest { get; set; }
		public bool MountObject { get; set; }
	}

	public class EventTableActionDetach : EventTableAction
	{
		public ProjectObject AttachmentParent { get; set; }
		/// <summary>null detaches all.</summary>
		public IAttachableChild AttachmentChild { get; set; }
	}

	public class EventTableActionMonitor : EventTableAction
	{
		public Mechanism Mechanism { get; set; }
		public bool MonitorEnabled { get; set; }
	}

	public class EventTableActionTimer : EventTableAction
	{
	}

	public class EventTableActionMove : EventTableAction
	{
		public GraphicComponent Object { get; set; }
		public Matrix4 GlobalTransform { get; set; }
	}

	public class EventTableActionShow : EventTableAction
	{
		public ProjectObject Object { get; set; }
		public bool ShowObject { get; set; }
	}

	public class EventTableActionMechanicalPose : EventTableAction
	{
		public Mechanism Mechanism { get; set; }
		public string ToPoseName { get; set; }
		public string VirtualSignal { get; set; } = "";
		public object VirtualSignalValue { get; set; }
	}
}
