// Stands in for the maker's numerical base library: vectors, matrix indexers, array utilities
// and the symmetric eigen decomposition, which hands on to MathNet.Numerics.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num.Vector;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace BaseLibS.Num.Vector {
	public abstract class BaseVector {
		public abstract int Length { get; }
		public abstract double this[int i] { get; }
		public abstract double[] Unpack();

		public double Dot(BaseVector other) {
			double sum = 0;
			for (int i = 0; i < Length; i++) {
				sum += this[i] * other[i];
			}
			return sum;
		}

		public BaseVector Minus(BaseVector other) {
			return Combine(other, (a, b) => a - b);
		}

		public BaseVector Plus(BaseVector other) {
			return Combine(other, (a, b) => a + b);
		}

		public BaseVector Mult(double factor) {
			return Combine(this, (a, b) => a * factor);
		}

		public double SumSquaredDiffs(BaseVector other) {
			double sum = 0;
			for (int i = 0; i < Length; i++) {
				sum += (this[i] - other[i]) * (this[i] - other[i]);
			}
			return sum;
		}

		public bool ContainsNaNOrInf() {
			return Unpack().Any(x => double.IsNaN(x) || double.IsInfinity(x));
		}

		private BaseVector Combine(BaseVector other, Func<double, double, double> f) {
			double[] result = new double[Length];
			for (int i = 0; i < result.Length; i++) {
				result[i] = f(this[i], other[i]);
			}
			return new DoubleArrayVector(result);
		}
	}

	public class DoubleArrayVector : BaseVector {
		private readonly double[] values;

		public DoubleArrayVector(double[] values) {
			this.values = values;
		}

		public override int Length => values.Length;
		public override double this[int i] => values[i];

		public override double[] Unpack() {
			return (double[]) values.Clone();
		}
	}
}

namespace BaseLibS.Num.Matrix {
	public enum MatrixAccess {
		Rows,
		Columns
	}

	public class MatrixIndexer {
		private double[,] values;

		protected MatrixIndexer(double[,] values) {
			this.values = values;
		}

		public int RowCount => values.GetLength(0);
		public int ColumnCount => values.GetLength(1);

		public double this[int i, int j] => values[i, j];

		public BaseVector GetRow(int i) {
			double[] result = new double[ColumnCount];
			for (int j = 0; j < result.Length; j++) {
				result[j] = values[i, j];
			}
			return new DoubleArrayVector(result);
		}

		public BaseVector GetColumn(int j) {
			double[] result = new double[RowCount];
			for (int i = 0; i < result.Length; i++) {
				result[i] = values[i, j];
			}
			return new DoubleArrayVector(result);
		}

		/// <summary>A new matrix of zeros.</summary>
		public void Init(int rows, int columns) {
			values = new double[rows, columns];
		}

		public void Set(double[,] newValues) {
			values = newValues;
		}

		public void Set(int i, int j, double value) {
			values[i, j] = value;
		}
	}

	public class DoubleMatrixIndexer : MatrixIndexer {
		public DoubleMatrixIndexer(double[,] values) : base(values) {
		}
	}

	/// <summary>The flags that say which main values were imputed.</summary>
	public class BoolMatrixIndexer {
		private bool[,] values = new bool[0, 0];

		public void Set(bool[,] newValues) {
			values = newValues;
		}
	}
}

namespace BaseLibS.Num {
	public static class ArrayUtils {
		public static T[] SubArray<T>(this IList<T> x, IList<int> indices) {
			T[] result = new T[indices.Count];
			for (int i = 0; i < result.Length; i++) {
				result[i] = x[indices[i]];
			}
			return result;
		}

		/// <summary>The elements from start up to, and not including, end.</summary>
		public static T[] SubArray<T>(IList<T> x, int start, int end) {
			return x.Skip(start).Take(end - start).ToArray();
		}

		public static List<T> SubList<T>(IList<T> x, IList<int> indices) {
			return new List<T>(SubArray(x, indices));
		}

		public static T[] Concat<T>(IList<T> x, IList<T> y) {
			return x.Concat(y).ToArray();
		}

		public static T[] Concat<T>(IList<T[]> x) {
			return x.SelectMany(a => a).ToArray();
		}

		public static int[] ConsecutiveInts(int n) {
			return Enumerable.Range(0, n).ToArray();
		}

		/// <summary>x without the elements equal to value.</summary>
		public static T[] Remove<T>(IList<T> x, T value) {
			return x.Where(e => !Equals(e, value)).ToArray();
		}

		public static T[] RemoveAtIndex<T>(IList<T> x, int index) {
			return x.Where((e, i) => i != index).ToArray();
		}

		/// <summary>The index of the first largest value.</summary>
		public static int MaxInd(IList<double> x) {
			int result = 0;
			for (int i = 1; i < x.Count; i++) {
				if (x[i] > x[result]) {
					result = i;
				}
			}
			return result;
		}

		/// <summary>The indices in ascending order of value; NaN comes first.</summary>
		public static int[] Order(IList<double> x) {
			return Enumerable.Range(0, x.Count).OrderBy(i => x[i]).ToArray();
		}

		public static double Sum(IList<double> x) {
			return x.Sum();
		}

		public static double[] ToDoubles(BaseVector x) {
			return x.Unpack();
		}

		/// <summary>The distinct values, sorted.</summary>
		public static T[] UniqueValues<T>(IList<T> x) {
			T[] result = x.Distinct().ToArray();
			Array.Sort(result);
			return result;
		}

		/// <summary>The distinct values in the order in which they first appear.</summary>
		public static T[] UniqueValuesPreserveOrder<T>(IList<T> x) {
			List<T> result = new List<T>();
			HashSet<T> seen = new HashSet<T>();
			foreach (T e in x) {
				if (seen.Add(e)) {
					result.Add(e);
				}
			}
			return result.ToArray();
		}

		/// <summary>Pearson's correlation.</summary>
		public static double Correlation(IList<double> x, IList<double> y) {
			double mx = x.Average();
			double my = y.Average();
			double sxy = 0, sxx = 0, syy = 0;
			for (int i = 0; i < x.Count; i++) {
				sxy += (x[i] - mx) * (y[i] - my);
				sxx += (x[i] - mx) * (x[i] - mx);
				syy += (y[i] - my) * (y[i] - my);
			}
			return sxy / Math.Sqrt(sxx * syy);
		}
	}

	public static class NumUtils {
		/// <summary>The eigenvalues of a symmetric matrix; eigenvector k is column k of evecs.</summary>
		public static double[] DiagonalizeSymmMatrix(double[,] m, out double[,] evecs) {
			var evd = DenseMatrix.OfArray(m).Evd(Symmetricity.Symmetric);
			evecs = evd.EigenVectors.ToArray();
			return evd.EigenValues.Select(c => c.Real).ToArray();
		}
	}
}
