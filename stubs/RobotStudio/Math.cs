// Stand-in for RobotStudio: ABB.Robotics.Math, the transforms and positions of station objects.
using System.Globalization;
using System.Linq;

namespace ABB.Robotics.Math
{
	public struct Vector3
	{
		public double x, y, z;

		public Vector3(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public double Distance(Vector3 other)
		{
			return System.Math.Sqrt((x - other.x) * (x - other.x) + (y - other.y) * (y - other.y) + (z - other.z) * (z - other.z));
		}

		public static bool TryParse(string text, out Vector3 vector)
		{
			var n = ParseNumbers(text, 3);
			vector = n == null ? new Vector3() : new Vector3(n[0], n[1], n[2]);
			return n != null;
		}

		internal static double[] ParseNumbers(string text, int count)
		{
			var parts = (text ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
			var numbers = new double[count];
			if (parts.Length != count)
				return null;
			for (int i = 0; i < count; i++)
				if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
					return null;
			return numbers;
		}
	}

	/// <summary>A 4x4 homogeneous transform, row by row; the default value is the identity.</summary>
	public struct Matrix4
	{
		private readonly double[] _m;

		public Matrix4(Vector3 translation)
			: this(new[] { 1, 0, 0, translation.x, 0, 1, 0, translation.y, 0, 0, 1, translation.z, 0, 0, 0, 1 })
		{
		}

		private Matrix4(double[] m)
		{
			_m = m;
		}

		public static Matrix4 Identity => new Matrix4();

		private double this[int row, int column] => _m != null ? _m[row * 4 + column] : (row == column ? 1 : 0);

		public Vector3 Translation => new Vector3(this[0, 3], this[1, 3], this[2, 3]);

		public static Matrix4 operator *(Matrix4 lhs, Matrix4 rhs)
		{
			var m = new double[16];
			for (int i = 0; i < 16; i++)
				m[i] = Enumerable.Range(0, 4).Sum(k => lhs[i / 4, k] * rhs[k, i % 4]);
			return new Matrix4(m);
		}

		/// <summary>The inverse of a rigid transform (rotation and translation).</summary>
		public Matrix4 InverseRigid()
		{
			var m = new double[16];
			for (int r = 0; r < 3; r++)
			{
				for (int c = 0; c < 3; c++)
					m[r * 4 + c] = this[c, r];
				m[r * 4 + 3] = -(this[0, r] * this[0, 3] + this[1, r] * this[1, 3] + this[2, r] * this[2, 3]);
			}
			m[15] = 1;
			return new Matrix4(m);
		}

		public static bool TryParse(string text, out Matrix4 matrix)
		{
			var n = Vector3.ParseNumbers(text, 16);
			matrix = new Matrix4(n);
			return n != null;
		}
	}
}
