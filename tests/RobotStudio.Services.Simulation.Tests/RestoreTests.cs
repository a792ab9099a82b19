/*
 * Checks that SavedStateServices.RestoreStates applies a saved-state XML document to a station.
 * Each StandardState or ControllerState element finds its target through objectId matched against
 * UniqueId. Standard states set dynamic properties, signals, transforms, visibility, joint values
 * and attachments, while controller states set controller signals and RAPID data. The first test
 * also carries an unknown property and an unknown object id, which must pass without an exception.
 * The second test re-parents an existing attachment.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;
using Xunit;

namespace RobotStudio.Services.Simulation.Tests
{
	public class RestoreTests
	{
		[Fact]
		public async Task RestoresObjectAndControllerStates()
		{
			var station = new Station();
			var sc = new SmartComponent { UniqueId = "sc" };
			// Count starts as an int 0, so the restored "5" must arrive parsed as the int 5.
			sc.Properties.Add(new DynamicProperty("Count", typeof(int), 0));
			// A reference property: the document gives an object id, which must resolve to the
			// part itself.
			sc.Properties.Add(new DynamicProperty("Target", typeof(Part), null));
			sc.IOSignals.Add(new IOSignal("di", IOSignalType.DigitalInput));
			sc.Transform.Matrix = new Matrix4(new Vector3(0, 0, 500));
			var part = new Part { UniqueId = "part" };
			var oldChild = new Part { UniqueId = "old" };
			var newChild = new Part { UniqueId = "new" };
			var robot = new Mechanism { UniqueId = "robot" };
			foreach (var gc in new GraphicComponent[] { sc, part, oldChild, newChild, robot })
				station.GraphicComponents.Add(gc);
			// oldChild is attached beforehand so the test can see it dropped.
			sc.Attach(oldChild, false, Matrix4.Identity);
			var controller = new RsIrc5Controller { UniqueId = "ctrl" };
			controller.IOConfiguration.Add("do1", RobIOSignalType.DigitalOutput);
			controller.IOConfiguration.Add("ao1", RobIOSignalType.AnalogOutput);
			station.Controllers.Add(controller);

			// Matrices list sixteen numbers row by row, with the translation in the fourth column:
			// '1 0 0 10 0 1 0 20 0 0 1 30 0 0 0 1' moves the part to (10, 20, 30).
			var doc = XDocument.Parse(@"<SavedState values='1'><ObjectStates>
				<StandardState objectId='sc'>
					<DynamicProperty name='Count' value='5' /><DynamicProperty name='Target' value='part' /><DynamicProperty name='Unknown' value='1' />
					<IOSignal name='di' value='1' />
					<Attachment childId='new' matrix='1 0 0 0 0 1 0 0 0 0 1 -50 0 0 0 1' />
				</StandardState>
				<StandardState objectId='part'>
					<Transform matrix='1 0 0 10 0 1 0 20 0 0 1 30 0 0 0 1' /><Visible value='false' />
				</StandardState>
				<StandardState objectId='robot'><JointValues values='10 -20.5 30' /></StandardState>
				<StandardState objectId='missing'><Visible value='false' /></StandardState>
				<ControllerState objectId='ctrl'>
					<IOSignal name='do1' value='1' /><IOSignal name='ao1' value='2.5' />
					<PersVariabel symbolURL='RAPID/T_ROB1/Module1/nCount' value='7' />
				</ControllerState>
			</ObjectStates></SavedState>");
			await new SavedStateServices().RestoreStates(station, doc);

			Assert.Equal(5, sc.Properties["Count"].Value);
			Assert.Same(part, sc.Properties["Target"].Value);
			Assert.Equal(1, sc.IOSignals["di"].Value);
			Assert.Equal(new Vector3(10, 20, 30), part.Transform.GlobalMatrix.Translation);
			Assert.False(part.Visible);
			Assert.Equal(new[] { 10, -20.5, 30 }, robot.GetJointValues());
			Assert.Equal(1, controller.IOConfiguration.GetSignal("do1").Value);
			Assert.Equal(2.5, controller.IOConfiguration.GetSignal("ao1").Value);
			// RAPID data comes back as the text "7".
			Assert.Equal("7", controller.RapidData["RAPID/T_ROB1/Module1/nCount"]);
			// the document's attachments replace the parent's, and place the child
			Assert.Equal(new[] { newChild }, station.Attachments.Select(a => a.AttachmentChild));
			// sc sits at z 500 and the attachment matrix carries -50 in z, so newChild lands at z
			// 450.
			Assert.Equal(new Vector3(0, 0, 450), newChild.Transform.GlobalMatrix.Translation);
		}

		[Fact]
		public async Task RestoresAttachmentParent()
		{
			var station = new Station();
			var oldParent = new Part { UniqueId = "old" };
			var newParent = new Part { UniqueId = "new" };
			var child = new Part { UniqueId = "child" };
			foreach (var gc in new[] { oldParent, newParent, child })
				station.GraphicComponents.Add(gc);
			newParent.Transform.Matrix = new Matrix4(new Vector3(100, 0, 0));
			// The child starts attached to oldParent; the document must move it, not add a second
			// attachment.
			oldParent.Attach(child, false, Matrix4.Identity);
			var doc = XDocument.Parse(@"<SavedState><ObjectStates><StandardState objectId='child'>
				<AttachmentParent parentId='new' matrix='1 0 0 0 0 1 0 5 0 0 1 0 0 0 0 1' />
			</StandardState></ObjectStates></SavedState>");
			await new SavedStateServices().RestoreStates(station, doc);

			var attachment = Assert.Single(station.Attachments);
			Assert.Same(newParent, attachment.AttachmentParent);
			// newParent at x 100 plus the y 5 in the matrix gives (100, 5, 0).
			Assert.Equal(new Vector3(100, 5, 0), child.Transform.GlobalMatrix.Translation);
		}
	}
}
