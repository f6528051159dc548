/*
 * Performs kernel PCA on the samples stored as matrix columns. Rows are centred across samples,
 * the pairwise kernel matrix is built and double-centred, and it is then diagonalised. Samples are
 * projected onto eigenvectors whose eigenvalues reach 1e-7, largest first. The result overwrites
 * the values, giving one row per component, and a "Component n" label column replaces the old
 * annotations.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using NumPluginBase;
using NumPluginBase.Kernel;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using Utils;

namespace PluginLearning {
	public class KernelPcaProc : IMatrixProcessing {
		public bool HasButton => false;
		public Bitmap2 DisplayImage => null;
		public string Description => "";

		public string HelpOutput => "";
		public string[] HelpSupplTables => new string[0];
		public int NumSupplTables => 0;

		public string Name => "Kernel PCA";

		public string Heading => "Clustering";
		public bool IsActive => !BuildType.publicVersion;
		public float DisplayRank => -8;
		public string[] HelpDocuments => new string[0];
		public int NumDocuments => 0;

		public string Url =>
			"http://docs.example/doku.php?id=perseus:internal:activities:MatrixProcessing:Clustering:KernelPcaProc";

		public int GetMaxThreads(Parameters parameters) {
			return 1;
		}

		public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables,
			ref IDocumentData[] documents, ProcessInfo processInfo) {
			if (mdata.ColumnCount == 0) {
				processInfo.ErrString = "Data contains no expression columns.";
				return;
			}
			// Each entry of x is one matrix column as a sample vector; the empty-column check
			// above guarantees x[0] for nc.
			double[][] x = GetExpressionData(mdata);
			if (HasNan(x)) {
				processInfo.ErrString = "The expression data contains invalid values.";
				return;
			}
			ParameterWithSubParams<int> kern = param.GetParamWithSubParams<int>("Kernel");
			IKernelFunction k = KernelFunctions.GetKernelFunction(kern.Value, kern.GetSubParameters());
			int nc = x[0].Length;
			int ns = x.Length;
			double[] means = new double[nc];
			// Removes each row's mean over the samples, changing x in place; row values 2, 4
			// become -1, 1.
			for (int i = 0; i < nc; i++) {
				double m = 0;
				for (int j = 0; j < ns; j++) {
					m += x[j][i];
				}
				m /= ns;
				for (int j = 0; j < ns; j++) {
					x[j][i] -= m;
				}
				means[i] = m;
			}
			BaseVector[] r = new BaseVector[ns];
			double[] square = new double[ns];
			for (int i = 0; i < ns; i++) {
				r[i] = new DoubleArrayVector(x[i]);
				// Kernels that do not use squared norms receive zeros in their place.
				if (k.UsesSquares) {
					square[i] = r[i].Dot(r[i]);
				}
			}
			double[,] kr = new double[ns, ns];
			double[] rowsum = new double[ns];
			double sum = 0;
			// Evaluating only j <= i halves the kernel calls. Off-diagonal terms count twice in
			// the sums because they appear twice in the full matrix.
			for(int i=0; i<ns; i++) {
				for (int j = 0; j <= i; j++) {
					double v = k.Evaluate(r[i], r[j], square[i], square[j]);
					kr[j, i] = v;
					kr[i, j] = v;
					rowsum[i] += v;
					sum += v;
					if (i != j) {
						rowsum[j] += v;
						sum += v;
					}
				}
			}
			for(int i=0; i<ns; i++) {
				rowsum[i] /= ns;
			}
			sum /= (ns * ns);
			// Subtracting the row and column means and adding the grand mean centres the data in
			// feature space; for [[4,2],[2,4]] the means are all 3, giving [[1,-1],[-1,1]].
			for (int i = 0; i < ns; i++) {
				for (int j = 0; j < ns; j++) {
					kr[j, i] -= (rowsum[j] + rowsum[i] - sum);
				}
			}
			double[] evals = NumUtils.DiagonalizeSymmMatrix(kr, out double[,] evecs);
			// The ascending order is reversed so components are listed from the largest
			// eigenvalue.
			int[] oe = ArrayUtils.Order(evals);
			Array.Reverse(oe);
			oe = Shorten(oe, evals);
			double[,] res = new double[oe.Length, ns];
			for (int i = 0; i < res.GetLength(0); i++) {
				for (int j = 0; j < ns; j++) {
					double s = 0;
					for (int k2 = 0; k2 < ns; k2++) {
						// Projects each sample onto eigenvector oe[i], divided by the square root of
						// that eigenvalue so that the component has unit length in feature space.
						s += evecs[k2, oe[i]] * kr[k2, j] / Math.Sqrt(evals[oe[i]]);
					}
					res[i, j] = s;
				}
			}
			mdata.Values.Set(res);
			mdata.ClearAnnotationColumns();
			string[] an = new string[oe.Length];
			for (int i = 0; i < an.Length; i++) {
				an[i] = "Component " + (i + 1);
			}
			mdata.AddStringColumn("Component", "Component", an);
		}

		/// <summary>
		/// Expects descending order and stops at the first eigenvalue under 1e-7; values 3, 1e-8,
		/// 0.5 would keep only the first.
		/// </summary>
		private static int[] Shorten(int[] o, IList<double> evals) {
			for (int i = 0; i < o.Length; i++) {
				if (evals[o[i]] < 1e-7) {
					return ArrayUtils.SubArray(o, 0, i);
				}
			}
			return o;
		}

		/// <summary>
		/// A single NaN or infinite value anywhere makes ProcessData stop with an error.
		/// </summary>
		private static bool HasNan(IEnumerable<double[]> f) {
			foreach (double[] g in f) {
				foreach (double x in g) {
					if (double.IsInfinity(x) || double.IsNaN(x)) {
						return true;
					}
				}
			}
			return false;
		}

		public static double[][] GetExpressionData(IMatrixData data) {
			double[][] exp = new double[data.ColumnCount][];
			for (int i = 0; i < exp.Length; i++) {
				exp[i] = ArrayUtils.ToDoubles(data.Values.GetColumn(i));
			}
			return exp;
		}

		/// <summary>
		/// Only the kernel choice and its sub-parameters are offered.
		/// </summary>
		public Parameters GetParameters(IMatrixData mdata, ref string errorString) {
			return new Parameters(KernelFunctions.GetKernelParameters());
		}
	}
}
