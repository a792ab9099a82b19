using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Simulation
{
	internal class ConveyorSimActor : ISimulationActor
	{
		private Conveyor _conveyor;

		public int Priority => 1;

		public void Initialize(ProjectObject simulatedObject)
		{
			_conveyor = (Conveyor)simulatedObject;
		}

		public void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep)
		{
			// No step size of its own
		}

		public Task BeginSetSimTime(double simTime, double prevSimTime)
		{
			// Speed in mm/s, simulation times in ms
			_conveyor.Position += _conveyor.Speed * (simTime - prevSimTime) / 1000.0;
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
			return Task.FromResult<object>(null);
		}

		public Task Stop()
		{
			return Task.FromResult(0);
		}

		public SimulationActorState GetSimulationActorState()
		{
			// A conveyor alone doesn't keep a simulation running
			return SimulationActorState.Ready;
		}
	}
}
