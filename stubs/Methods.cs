// Stands in for the maker's method libraries: k-nearest-neighbour classification, kernel ridge
// regression (solved with MathNet.Numerics), and the ANOVA and Pearson-correlation feature
// rankings, each listed with its dialog parameters.
using System;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Num.Learning;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MathNet.Numerics.LinearAlgebra.Double;
using NumPluginBase.Distance;
using NumPluginBase.Kernel;

namespace NumPluginBase {
	/// <summary>The "Blocks" grouping that both feature rankings offer.</summary>
	internal static class Blocks {
		public static Parameters GetParameters(IGroupDataProvider data) {
			return new Parameters(new SingleChoiceParam("Blocks") {
				Values = ArrayUtils.Concat(new[] {"<None>"}, data.CategoryNames),
				Help = "Each feature is centred within each block of this grouping before the ranking."
			});
		}

		/// <summary>
		/// The features as rows (values[j][i] is feature j of item i), each centred within each
		/// block of the chosen grouping; an item counts in the block of its first label.
		/// </summary>
		public static double[][] GetFeatures(BaseVector[] x, Parameters param, IGroupDataProvider data) {
			double[][] values = Enumerable.Range(0, x[0].Length).Select(j => x.Select(v => v[j]).ToArray()).ToArray();
			int ind = param.GetParam<int>("Blocks").Value;
			if (ind < 1) {
				return values;
			}
			int[][] blocks = data.GetGroupData(ind - 1, out int nblocks);
			foreach (double[] f in values) {
				for (int b = 0; b < nblocks; b++) {
					int[] items = Enumerable.Range(0, f.Length).Where(i => blocks[i].Length > 0 && blocks[i][0] == b).ToArray();
					double mean = items.Length > 0 ? items.Average(i => f[i]) : 0;
					foreach (int i in items) {
						f[i] -= mean;
					}
				}
			}
			return values;
		}

		/// <summary>The indices by descending score; NaN last.</summary>
		public static int[] Descending(double[] scores) {
			int[] o = ArrayUtils.Order(scores);
			Array.Reverse(o);
			return o;
		}
	}
}

namespace NumPluginBase.Classification {
	public static class ClassificationMethods {
		public static string[] GetAllNames() {
			return new[] {"k-nearest neighbours"};
		}

		public static Parameters[] GetAllSubParameters() {
			return new[] {new Parameters(new IntParam("Number of neighbours", 5) {Help = "How many nearest training items vote."})};
		}

		/// <summary>
		/// The index is ignored in this stub, which lists one method and so always gives k-nearest
		/// neighbours; the library returns the method at that index among all the names it lists.
		/// </summary>
		public static ClassificationMethod Get(int index) {
			return new KnnClassification();
		}
	}

	public class KnnClassification : ClassificationMethod {
		public override ClassificationModel Train(BaseVector[] x, int[][] y, int ngroups, Parameters param, int nthreads) {
			return new KnnModel(x, y, ngroups, param.GetParam<int>("Number of neighbours").Value);
		}
	}

	/// <summary>A group's strength is the share of the k nearest training items that carry it.</summary>
	public class KnnModel : ClassificationModel {
		private readonly BaseVector[] x;
		private readonly int[][] y;
		private readonly int ngroups;
		private readonly int k;

		public KnnModel(BaseVector[] x, int[][] y, int ngroups, int k) {
			this.x = x;
			this.y = y;
			this.ngroups = ngroups;
			this.k = Math.Min(k, x.Length);
		}

		public override double[] PredictStrength(BaseVector item) {
			EuclideanDistance distance = new EuclideanDistance();
			double[] strength = new double[ngroups];
			foreach (int i in Enumerable.Range(0, x.Length).OrderBy(i => distance.Get(x[i], item)).Take(k)) {
				foreach (int g in y[i]) {
					strength[g]++;
				}
			}
			return strength.Select(s => s / k).ToArray();
		}
	}
}

namespace NumPluginBase.ClassificationRank {
	public static class ClassificationFeatureRankingMethods {
		public static string[] GetAllNames() {
			return new[] {"ANOVA"};
		}

		public static Parameters[] GetAllSubParameters(IGroupDataProvider data) {
			return new[] {Blocks.GetParameters(data)};
		}

		/// <summary>
		/// The index is ignored in this stub, which lists one ranking and so always gives ANOVA;
		/// the library returns the ranking at that index among all the names it lists.
		/// </summary>
		public static ClassificationFeatureRankingMethod Get(int index) {
			return new AnovaFeatureRanking();
		}
	}

	/// <summary>
	/// Ranks features by their F statistic over the groups; an item counts in each group it carries.
	/// </summary>
	public class AnovaFeatureRanking : ClassificationFeatureRankingMethod {
		public override int[] Rank(BaseVector[] x, int[][] y, int ngroups, Parameters param, IGroupDataProvider data,
			int nthreads) {
			return Blocks.Descending(Blocks.GetFeatures(x, param, data).Select(f => F(f, y, ngroups)).ToArray());
		}

		private static double F(double[] f, int[][] y, int ngroups) {
			double[] sums = new double[ngroups];
			int[] counts = new int[ngroups];
			for (int i = 0; i < f.Length; i++) {
				foreach (int g in y[i]) {
					sums[g] += f[i];
					counts[g]++;
				}
			}
			int n = counts.Sum();
			int k = counts.Count(c => c > 0);
			double grandMean = sums.Sum() / n;
			double between = 0, within = 0;
			for (int g = 0; g < ngroups; g++) {
				if (counts[g] > 0) {
					between += counts[g] * Math.Pow(sums[g] / counts[g] - grandMean, 2);
				}
			}
			for (int i = 0; i < f.Length; i++) {
				foreach (int g in y[i]) {
					within += Math.Pow(f[i] - sums[g] / counts[g], 2);
				}
			}
			return between / (k - 1) / (within / (n - k));
		}
	}
}

namespace NumPluginBase.Regression {
	public static class RegressionMethods {
		public static string[] GetAllNames() {
			return new[] {"Kernel ridge regression"};
		}

		public static Parameters[] GetAllSubParameters() {
			return new[] {
				new Parameters(new DoubleParam("Regularization", 1) {Help = "The ridge penalty λ."},
					KernelFunctions.GetKernelParameters())
			};
		}

		/// <summary>
		/// The index is ignored in this stub, which lists one method and so always gives kernel
		/// ridge regression; the library returns the method at that index among all the names it
		/// lists.
		/// </summary>
		public static RegressionMethod Get(int index) {
			return new KernelRidgeRegression();
		}
	}

	/// <summary>Solves (K + λI)α = y - mean(y) and predicts mean(y) + Σ αᵢ k(xᵢ, x).</summary>
	public class KernelRidgeRegression : RegressionMethod {
		public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads) {
			ParameterWithSubParams<int> kernelParam = param.GetParamWithSubParams<int>("Kernel");
			IKernelFunction kernel = KernelFunctions.GetKernelFunction(kernelParam.Value, kernelParam.GetSubParameters());
			double lambda = param.GetParam<double>("Regularization").Value;
			double mean = y.Average();
			double[] squares = x.Select(v => v.Dot(v)).ToArray();
			DenseMatrix k = DenseMatrix.Create(x.Length, x.Length,
				(i, j) => kernel.Evaluate(x[i], x[j], squares[i], squares[j]) + (i == j ? lambda : 0));
			double[] alpha = k.Solve(DenseVector.OfEnumerable(y.Select(v => v - mean))).ToArray();
			return new KernelRidgeModel(x, squares, alpha, mean, kernel);
		}
	}

	public class KernelRidgeModel : RegressionModel {
		private readonly BaseVector[] x;
		private readonly double[] squares;
		private readonly double[] alpha;
		private readonly double mean;
		private readonly IKernelFunction kernel;

		public KernelRidgeModel(BaseVector[] x, double[] squares, double[] alpha, double mean, IKernelFunction kernel) {
			this.x = x;
			this.squares = squares;
			this.alpha = alpha;
			this.mean = mean;
			this.kernel = kernel;
		}

		public override double Predict(BaseVector item) {
			double square = item.Dot(item);
			return mean + Enumerable.Range(0, x.Length).Sum(i => alpha[i] * kernel.Evaluate(x[i], item, squares[i], square));
		}
	}
}

namespace NumPluginBase.RegressionRank {
	public static class RegressionFeatureRankingMethods {
		public static string[] GetAllNames() {
			return new[] {"Pearson correlation"};
		}

		public static Parameters[] GetAllSubParameters(IGroupDataProvider data) {
			return new[] {Blocks.GetParameters(data)};
		}

		/// <summary>
		/// The index is ignored in this stub, which lists one ranking and so always gives Pearson
		/// correlation; the library returns the ranking at that index among all the names it lists.
		/// </summary>
		public static RegressionFeatureRankingMethod Get(int index) {
			return new PearsonCorrelationRanking();
		}
	}

	/// <summary>Ranks features by |r| with the output, largest first.</summary>
	public class PearsonCorrelationRanking : RegressionFeatureRankingMethod {
		public override int[] Rank(BaseVector[] x, double[] y, Parameters param, IGroupDataProvider data, int nthreads) {
			return Blocks.Descending(Blocks.GetFeatures(x, param, data).Select(f => Math.Abs(ArrayUtils.Correlation(f, y)))
				.ToArray());
		}
	}
}
