// Stand-in for RobotStudio: the station and its objects (parts, smart components, mechanisms, conveyors),
// attachments and collision detection. Only what the simulation services call, plus what a host needs.
using System;
using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.Math;

namespace ABB.Robotics.RobotStudio.Stations
{
	public class Station : ProjectObject, IHasIOSignals
	{
		public Station()
		{
			GraphicComponents = new ProjectObjectCollection<GraphicComponent>(this);
			IOSignals = new ProjectObjectCollection<IOSignal>(this);
			Connections = new ProjectObjectCollection<IOConnection>(this);
			Controllers = new ProjectObjectCollection<RsIrc5Controller>(this);
			SimulationConfigurations = new ProjectObjectCollection<SimulationConfiguration>(this);
		}

		public static bool IsLoading { get; set; }

		public event EventHandler<IOSignalChangedEventArgs> IOSignalValueChanged;

		public ProjectObjectCollection<GraphicComponent> GraphicComponents { get; }
		public ProjectObjectCollection<IOSignal> IOSignals { get; }
		public ProjectObjectCollection<IOConnection> Connections { get; }
		public ProjectObjectCollection<RsIrc5Controller> Controllers { get; }
		public ProjectObjectCollection<SimulationConfiguration> SimulationConfigurations { get; }
		public List<Attachment> Attachments { get; } = new List<Attachment>();

		/// <summary>Finds the station itself or any object that it holds, at any depth.</summary>
		public ProjectObject GetObjectFromUniqueId(string uniqueId)
		{
			return Find(uniqueId);
		}

		internal void OnIOSignalValueChanged(IOSignal signal)
		{
			IOSignalValueChanged?.Invoke(this, new IOSignalChangedEventArgs(signal));
		}
	}

	public class GraphicComponent : ProjectObject, IHasTransform, IGfxObject, IAttachableParent, IAttachableChild
	{
		public GraphicComponent()
		{
			Transform = new Transform(this);
		}

		public Transform Transform { get; }

		public bool Visible { get; set; } = true;

		public bool Attach(IAttachableChild child, bool mount, Matrix4 offset)
		{
			if (!AttachmentModeler.TestAttachment(this, child))
				return false;
			ContainingProject.Attachments.Add(new Attachment { AttachmentParent = this, AttachmentChild = (ProjectObject)child });
			if (mount && child is IHasTransform)
				((IHasTransform)child).Transform.GlobalMatrix = Transform.GlobalMatrix * offset;
			return true;
		}

		public bool Detach(IAttachableChild child)
		{
			var station = ContainingProject;
			return station != null && station.Attachments.RemoveAll(a => a.AttachmentParent == this && a.AttachmentChild == child) > 0;
		}
	}

	public class Part : GraphicComponent
	{
	}

	/// <summary>A smart component's own behaviour, which the smart component service calls during simulation.</summary>
	public abstract class SmartComponentCodeBehind
	{
		public virtual void OnSimulationStart(SmartComponent component)
		{
		}

		public virtual void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime)
		{
		}

		public virtual void OnSimulationStop(SmartComponent component)
		{
		}
	}

	public class SmartComponent : GraphicComponent, IHasIOSignals, IHasDynamicProperties
	{
		public SmartComponent()
		{
			GraphicComponents = new ProjectObjectCollection<GraphicComponent>(this);
			IOSignals = new ProjectObjectCollection<IOSignal>(this);
			Properties = new ProjectObjectCollection<DynamicProperty>(this);
		}

		public ProjectObjectCollection<GraphicComponent> GraphicComponents { get; }
		public ProjectObjectCollection<IOSignal> IOSignals { get; }
		public ProjectObjectCollection<DynamicProperty> Properties { get; }
		public SmartComponentCodeBehind CodeBehind { get; set; }
	}

	public class Conveyor : GraphicComponent
	{
		/// <summary>mm/s</summary>
		public double Speed { get; set; }

		/// <summary>mm travelled</summary>
		public double Position { get; set; }
	}

	public enum MechanismType { Device, Robot, Tool, ExternalAxis }

	/// <summary>A frame on one of a mechanism's links: a flange or a model tool.</summary>
	public class MechanismFrame
	{
		public int LinkIndex { get; set; }
		public Matrix4 OffsetTransform { get; set; }
	}

	public class MechanismDef
	{
		public double[] HomePos { get; set; } = new double[0];
		public MechanismFrame[] Flanges { get; set; } = new MechanismFrame[0];
		public MechanismFrame[] ModelToolData { get; set; } = new MechanismFrame[0];
	}

	public class Mechanism : GraphicComponent
	{
		private double[] _jointValues = new double[0];
		private readonly Dictionary<string, double[]> _userPoses = new Dictionary<string, double[]>();
		private readonly Dictionary<string[], double> _transitionTimes = new Dictionary<string[], double>();

		public Mechanism()
		{
			GraphicComponents = new ProjectObjectCollection<GraphicComponent>(this);
		}

		/// <summary>The links.</summary>
		public ProjectObjectCollection<GraphicComponent> GraphicComponents { get; }
		public MechanismType MechanismType { get; set; }
		public MechanismDef Definition { get; set; } = new MechanismDef();
		public double[] HomePosition { get; set; } = new double[0];
		public bool TraceTCP { get; set; }

		public void SetJointValues(double[] values, bool checkLimits)
		{
			// checkLimits is ignored in this stub, which stores any values unchecked and returns
			// nothing; in RobotStudio, true makes the call check the values against the joint
			// limits.
			_jointValues = (double[])values.Clone();
		}

		public double[] GetJointValues()
		{
			return (double[])_jointValues.Clone();
		}

		/// <summary>The indices of the joints that move.</summary>
		public int[] GetActiveJoints()
		{
			return Enumerable.Range(0, _jointValues.Length).ToArray();
		}

		public Dictionary<string, double[]> GetUserDefinedJointPositions()
		{
			return _userPoses;
		}

		public double[] GetHomePosition()
		{
			return HomePosition;
		}

		public MechanismDef GetDefinition()
		{
			return Definition;
		}

		/// <summary>Seconds from pose Key[0] to pose Key[1].</summary>
		public Dictionary<string[], double> GetTransitionTimes()
		{
			return _transitionTimes;
		}
	}

	/// <summary>A station I/O connection: a change of the source signal sets the target signal.</summary>
	public class IOConnection : ProjectObject
	{
		public ProjectObject SourceObject { get; set; }
		public string SourceSignal { get; set; }
		public ProjectObject TargetObject { get; set; }
		public string TargetSignal { get; set; }
	}

	public class Attachment
	{
		public ProjectObject AttachmentParent { get; set; }
		public ProjectObject AttachmentChild { get; set; }
	}

	public static class AttachmentHelper
	{
		public static bool IgnoreTransformChange { get; set; }
	}

	public static class AttachmentModeler
	{
		/// <summary>Whether child may be attached to parent: both in a station, child not attached yet, and no loop.</summary>
		public static bool TestAttachment(IAttachableParent parent, IAttachableChild child)
		{
			var p = parent as ProjectObject;
			var c = child as ProjectObject;
			var station = p?.ContainingProject;
			if (station == null || c == null || c.ContainingProject != station || station.Attachments.Any(a => a.AttachmentChild == c))
				return false;
			for (var o = p; o != null; o = station.Attachments.FirstOrDefault(a => a.AttachmentChild == o)?.AttachmentParent)
				if (o == c || o.GetAllParents().Contains(c))
					return false;
			return true;
		}
	}

	public class CollisionSet : ProjectObject
	{
		public double NearMissDistance { get; set; }
	}

	public enum CollisionEvent { CollisionBeginning, CollisionEnding, NearMissBeginning, NearMissEnding }

	public class CollisionEventArgs : EventArgs
	{
		public CollisionEventArgs(CollisionSet collisionSet, CollisionEvent collisionEvent)
		{
			CollisionSet = collisionSet;
			CollisionEvent = collisionEvent;
		}

		public CollisionSet CollisionSet { get; }
		public CollisionEvent CollisionEvent { get; }
	}

	/// <summary>
	/// The collision engine is not rebuilt: the host reports collisions, and distances are measured
	/// between the objects' global positions.
	/// </summary>
	public static class CollisionDetector
	{
		public static event EventHandler<CollisionEventArgs> Collision;

		public static void ReportCollision(CollisionSet collisionSet, CollisionEvent collisionEvent)
		{
			Collision?.Invoke(null, new CollisionEventArgs(collisionSet, collisionEvent));
		}

		public static double PointDistance(Vector3 point, ProjectObject obj, out Vector3 closestPoint, out Part part)
		{
			part = obj as Part;
			closestPoint = Position(obj);
			return point.Distance(closestPoint);
		}

		public static double MinimumDistance(ProjectObject obj1, ProjectObject obj2, ref Vector3 point1, ref Vector3 point2)
		{
			point1 = Position(obj1);
			point2 = Position(obj2);
			return point1.Distance(point2);
		}

		private static Vector3 Position(ProjectObject obj)
		{
			return (obj as IHasTransform)?.Transform.GlobalMatrix.Translation ?? new Vector3();
		}
	}
}
