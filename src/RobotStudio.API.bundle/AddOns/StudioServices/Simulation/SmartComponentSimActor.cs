/*
 * Adapts one smart component to the simulation actor interface, forwarding start, stop, step
 * queries, time updates and state queries to the modeling service's smart component handler.
 * Initialize must run first, since every forwarded call passes the stored component. Each
 * forwarded call checks the handler for null first; without it the calls do nothing and the state
 * reports Error.
 */
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Simulation
{
#pragma warning disable 0649

	internal struct TimeCaps
	{
		public uint wPeriodMin;
		public uint wPeriodMax;
	}

#pragma warning restore 0649

	internal delegate void TimerEventHandler(int id, int msg, ref int userCtx, int rsv1, int rsv2);

	internal class SmartComponentSimActor : ISimulationActor
	{
		private SmartComponent _smartComponent;

		public SmartComponentSimActor()
		{
		}

		public int Priority => 2;

		/// <summary>
		/// The cast throws InvalidCastException if the object is not a SmartComponent.
		/// </summary>
		public void Initialize(ProjectObject simulatedObject)
		{
			_smartComponent = (SmartComponent)simulatedObject;
		}

		public void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep)
		{
			if (ApiServices.Modeling.SmartComponent != null)
			{
				var delta = ApiServices.Modeling.SmartComponent.QuerySimStep(_smartComponent, prevSimTime);
				// Only a positive delta overrides the host's suggestion, so 0.05 sets
				// suggestedStep to 0.05 while 0 keeps it; minStep is never changed.
				if (delta > 0.0)
					suggestedStep = delta;
			}
		}

		public Task BeginSetSimTime(double simTime, double prevSimTime)
		{
			if (ApiServices.Modeling.SmartComponent != null)
				ApiServices.Modeling.SmartComponent.BeginSetSimTime(_smartComponent, simTime, prevSimTime);
			// No async operation
			return null;
		}

		public Task EndSetSimTime(double simTime)
		{
			// No async operation
			return null;
		}

		public Task<bool> BeforeStart()
		{
			return Task.FromResult(true);
		}

		public Task Start()
		{
			if (ApiServices.Modeling.SmartComponent != null)
				ApiServices.Modeling.SmartComponent.Start(_smartComponent);
			return Task.FromResult<object>(null);
		}

		public Task Stop()
		{
			if (ApiServices.Modeling.SmartComponent != null)
				ApiServices.Modeling.SmartComponent.Stop(_smartComponent);
			// This is a completed Task<int> holding 0, returned as a plain Task.
			return Task.FromResult(0);
		}

		public SimulationActorState GetSimulationActorState()
		{
			if (ApiServices.Modeling.SmartComponent != null)
				return ApiServices.Modeling.SmartComponent.GetSimulationActorState(_smartComponent);
			return SimulationActorState.Error;
		}
	}
}
