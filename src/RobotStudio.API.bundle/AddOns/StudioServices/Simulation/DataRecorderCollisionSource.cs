using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Simulation
{
	/// <summary>
	/// The data recorder's source of collision data: while the data recorder records, each collision event
	/// is written to it at the current simulation time.
	/// </summary>
	internal static class DataRecorderCollisionSource
	{
		public const string SourceName = "Collisions";

		public static void Init()
		{
			if (DataRecorder.Sources.Contains(SourceName))
				return;
			DataRecorder.Sources.Add(SourceName);
			CollisionDetector.Collision += CollisionDetector_Collision;
		}

		public static void Shutdown()
		{
			CollisionDetector.Collision -= CollisionDetector_Collision;
			DataRecorder.Sources.Remove(SourceName);
		}

		private static void CollisionDetector_Collision(object sender, CollisionEventArgs e)
		{
			if (ApiServices.Simulator != null)
				DataRecorder.Write(SourceName, ApiServices.Simulator.SimTime, e.CollisionSet.Name, e.CollisionEvent);
		}
	}
}
