// Stand-in for RobotStudio: the API services through which the simulation services reach the host (the
// smart component service, the controller service) and the interfaces that they implement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.API.Internal
{
	public enum SimulationActorState { Ready, Running, Stopped, Error }

	/// <summary>Takes part in a simulation for one simulated object (or for none).</summary>
	public interface ISimulationActor
	{
		int Priority { get; }

		void Initialize(ProjectObject simulatedObject);

		void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep);

		Task BeginSetSimTime(double simTime, double prevSimTime);

		Task EndSetSimTime(double simTime);

		Task<bool> BeforeStart();

		Task Start();

		Task Stop();

		SimulationActorState GetSimulationActorState();
	}

	public interface IApiSimulatorService
	{
		double SimTime { get; }

		SimulationState SimulatorState { get; }
	}

	[Flags]
	public enum ObjectStates { None = 0, Attachments = 1 }

	public interface IApiSavedStateServices
	{
		Task RestoreStates(ProjectObject rootObj, XDocument doc);
	}

	public interface IApiPhysicsService
	{
		bool CanSimulate();

		Task OnSimulatorStep(double simTime);
	}

	public static class ApiServices
	{
		public static IApiSimulatorService Simulator { get; set; }
		public static IApiSavedStateServices SavedStates { get; set; }
		/// <summary>There is no physics engine: null.</summary>
		public static IApiPhysicsService Physics { get; set; }
		public static ModelingServices Modeling { get; } = new ModelingServices();
		public static ControllerService Controller { get; set; } = new ControllerService();
	}

	public class ModelingServices
	{
		public SmartComponentService SmartComponent { get; set; } = new SmartComponentService();
	}

	/// <summary>Runs smart components: passes the simulation on to each component's code-behind.</summary>
	public class SmartComponentService
	{
		/// <summary>What the current signal changes come from, for the log.</summary>
		public Stack<string> Context { get; } = new Stack<string>();

		/// <summary>The stand-in's components suggest no step of their own.</summary>
		public double QuerySimStep(SmartComponent component, double prevSimTime)
		{
			return 0.0;
		}

		public void Start(SmartComponent component)
		{
			component.CodeBehind?.OnSimulationStart(component);
		}

		public void BeginSetSimTime(SmartComponent component, double simTime, double prevSimTime)
		{
			component.CodeBehind?.OnSimulationStep(component, simTime, prevSimTime);
		}

		public void Stop(SmartComponent component)
		{
			component.CodeBehind?.OnSimulationStop(component);
		}

		/// <summary>Smart components react to signals and don't keep a simulation running.</summary>
		public SimulationActorState GetSimulationActorState(SmartComponent component)
		{
			return SimulationActorState.Ready;
		}

		/// <summary>Sets the target signal of an I/O connection.</summary>
		public void UpdateConnection(ProjectObject owner, ProjectObject target, string targetSignal, object value, bool delayed)
		{
			var signal = (target as IHasIOSignals)?.IOSignals[targetSignal];
			if (signal != null)
				signal.Value = value;
		}
	}

	/// <summary>Reaches the controllers' I/O: sets values and tells the subscribers of a signal of its changes.</summary>
	public class ControllerService
	{
		private readonly Dictionary<RsIrc5Controller, Dictionary<string, string[]>> _subscriptions =
			new Dictionary<RsIrc5Controller, Dictionary<string, string[]>>();

		public Task<bool> SetIOValue(RsIrc5Controller ctrl, string name, object value, bool asPhysical, bool delayed = false)
		{
			var signal = ctrl.IOConfiguration.GetSignal(name);
			if (signal == null)
				return Task.FromResult(false);
			signal.Value = value;
			Dictionary<string, string[]> subscriptions;
			if (_subscriptions.TryGetValue(ctrl, out subscriptions) && subscriptions.Values.Any(s => s.Contains(name)))
				ControllerHelper.RaiseIOEvent(ctrl, name, signal.Value);
			return Task.FromResult(true);
		}

		/// <summary>Replaces the signals that the client cid listens to.</summary>
		public Task SubscribeIOSignals(RsIrc5Controller ctrl, string cid, string[] signals)
		{
			if (!_subscriptions.ContainsKey(ctrl))
				_subscriptions.Add(ctrl, new Dictionary<string, string[]>());
			_subscriptions[ctrl][cid] = signals;
			return Task.FromResult(0);
		}

		public void GetIOGroup(RsIrc5Controller ctrl, string signal, out string ioType, out string ioDomainName, out int[] idx)
		{
			var s = ctrl.IOConfiguration.GetSignal(signal);
			ioType = s == null ? "" : new[] { "DI", "DO", "AI", "AO", "GI", "GO" }[(int)s.Type];
			ioDomainName = "";
			idx = new int[0];
		}

		public bool IsValidRobotWareVersion(RsIrc5Controller ctrl, int major, int minor)
		{
			return ctrl.RobotWareVersion >= new Version(major, minor);
		}
	}

	/// <summary>A map from each key to the values added under it, in order.</summary>
	public class MultiMap<TKey, TValue>
	{
		private readonly Dictionary<TKey, List<TValue>> _map = new Dictionary<TKey, List<TValue>>();

		public ICollection<TKey> Keys => _map.Keys;

		public int Count => _map.Count;

		/// <summary>The values under key; none for an unknown key.</summary>
		public IEnumerable<TValue> this[TKey key]
		{
			get
			{
				List<TValue> values;
				return _map.TryGetValue(key, out values) ? values : Enumerable.Empty<TValue>();
			}
		}

		public void Add(TKey key, TValue value)
		{
			if (!_map.ContainsKey(key))
				_map.Add(key, new List<TValue>());
			_map[key].Add(value);
		}

		public void Clear()
		{
			_map.Clear();
		}

		public IEnumerator<TValue> GetEnumerator(TKey key)
		{
			return this[key].GetEnumerator();
		}
	}
}

namespace RobotStudio.API.Core
{
	public static class TaskExtensions
	{
		/// <summary>Waits at most timeout ms for the task: answers whether it ended in time, and rethrows its error.</summary>
		public static async Task<bool> WaitAsync(this Task task, int timeout)
		{
			if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
				return false;
			await task;
			return true;
		}
	}
}
