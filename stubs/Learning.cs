// Stands in for the maker's learning framework: the abstract classification and regression
// methods, models and feature rankings, and the wrappers that train on the top-ranked features.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;

namespace BaseLibS.Num.Learning {
	public abstract class ClassificationMethod {
		public abstract ClassificationModel Train(BaseVector[] x, int[][] y, int ngroups, Parameters param, int nthreads);
	}

	public abstract class ClassificationModel {
		/// <summary>One strength a group.</summary>
		public abstract double[] PredictStrength(BaseVector x);

		/// <summary>The strongest group.</summary>
		public int PredictClass(BaseVector x) {
			return ArrayUtils.MaxInd(PredictStrength(x));
		}
	}

	public abstract class ClassificationFeatureRankingMethod {
		/// <summary>The feature indices, best first.</summary>
		public abstract int[] Rank(BaseVector[] x, int[][] y, int ngroups, Parameters param, IGroupDataProvider data,
			int nthreads);
	}

	public abstract class RegressionMethod {
		public abstract RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads);
	}

	public abstract class RegressionModel {
		public abstract double Predict(BaseVector x);
	}

	public abstract class RegressionFeatureRankingMethod {
		/// <summary>The feature indices, best first.</summary>
		public abstract int[] Rank(BaseVector[] x, double[] y, Parameters param, IGroupDataProvider data, int nthreads);
	}

	internal static class Features {
		public static BaseVector Select(BaseVector x, int[] features) {
			return new DoubleArrayVector(x.Unpack().SubArray(features));
		}

		public static BaseVector[] Select(BaseVector[] x, int[] features) {
			return x.Select(v => Select(v, features)).ToArray();
		}

		public static int[] Top(int[] ranked, int n) {
			return ranked.Take(n).ToArray();
		}
	}

	internal class SelectedFeaturesClassificationModel : ClassificationModel {
		private readonly ClassificationModel model;
		private readonly int[] features;

		public SelectedFeaturesClassificationModel(ClassificationModel model, int[] features) {
			this.model = model;
			this.features = features;
		}

		public override double[] PredictStrength(BaseVector x) {
			return model.PredictStrength(Features.Select(x, features));
		}
	}

	internal class SelectedFeaturesRegressionModel : RegressionModel {
		private readonly RegressionModel model;
		private readonly int[] features;

		public SelectedFeaturesRegressionModel(RegressionModel model, int[] features) {
			this.model = model;
			this.features = features;
		}

		public override double Predict(BaseVector x) {
			return model.Predict(Features.Select(x, features));
		}

		/// <summary>The method trained on these features of x alone.</summary>
		public static RegressionModel Train(RegressionMethod method, BaseVector[] x, double[] y, Parameters param,
			int[] features) {
			return new SelectedFeaturesRegressionModel(method.Train(Features.Select(x, features), y, param, 1), features);
		}
	}

	/// <summary>
	/// A classification method, trained either on all features or on the top n of a ranking made
	/// on each training set; group-wise, on the top sizes[g] features of each group g ranked
	/// against all other items, joined.
	/// </summary>
	public class ClassificationWithRanking {
		private readonly ClassificationMethod method;
		private readonly ClassificationFeatureRankingMethod ranking;
		private readonly int n;
		private readonly Parameters methodParams;
		private readonly Parameters rankingParams;
		private readonly bool groupWise;
		private readonly int[] sizes;

		public ClassificationWithRanking(ClassificationMethod method, ClassificationFeatureRankingMethod ranking, int n,
			Parameters methodParams, Parameters rankingParams, bool groupWise, int[] sizes) {
			this.method = method;
			this.ranking = ranking;
			this.n = n;
			this.methodParams = methodParams;
			this.rankingParams = rankingParams;
			this.groupWise = groupWise;
			this.sizes = sizes;
		}

		public ClassificationModel Train(BaseVector[] x, int[][] y, int ngroups, IGroupDataProvider data, int nthreads,
			Responder responder = null) {
			if (ranking == null) {
				return method.Train(x, y, ngroups, methodParams, nthreads);
			}
			int[] features;
			if (groupWise) {
				List<int> joined = new List<int>();
				for (int g = 0; g < ngroups; g++) {
					int[][] oneVsRest = y.Select(labels => new[] {labels.Contains(g) ? 0 : 1}).ToArray();
					joined.AddRange(Features.Top(ranking.Rank(x, oneVsRest, 2, rankingParams, data, nthreads), sizes[g]));
				}
				features = ArrayUtils.UniqueValuesPreserveOrder(joined);
			} else {
				features = Features.Top(ranking.Rank(x, y, ngroups, rankingParams, data, nthreads), n);
			}
			ClassificationModel model = method.Train(Features.Select(x, features), y, ngroups, methodParams, nthreads);
			return new SelectedFeaturesClassificationModel(model, features);
		}
	}

	/// <summary>
	/// A regression method, trained either on all features or on the top n of a ranking made on
	/// each training set. The parameter objects are read at each Train.
	/// </summary>
	public class RegressionWithRanking {
		private readonly RegressionMethod method;
		private readonly RegressionFeatureRankingMethod ranking;
		private readonly int n;
		private readonly Parameters methodParams;
		private readonly Parameters rankingParams;

		public RegressionWithRanking(RegressionMethod method, RegressionFeatureRankingMethod ranking, int n,
			Parameters methodParams, Parameters rankingParams) {
			this.method = method;
			this.ranking = ranking;
			this.n = n;
			this.methodParams = methodParams;
			this.rankingParams = rankingParams;
		}

		public RegressionModel Train(BaseVector[] x, double[] y, IGroupDataProvider data) {
			if (ranking == null) {
				return method.Train(x, y, methodParams, 1);
			}
			int[] features = Features.Top(ranking.Rank(x, y, rankingParams, data, 1), n);
			return SelectedFeaturesRegressionModel.Train(method, x, y, methodParams, features);
		}
	}

	/// <summary>
	/// A regression method trained on the top features of one ranking, once for each size of a
	/// sequence that shrinks by a factor.
	/// </summary>
	public class RegressionWithRankingMultiSizes {
		private readonly RegressionMethod method;
		private readonly RegressionFeatureRankingMethod ranking;
		private readonly double factor;
		private readonly int maxFeatures;
		private readonly Parameters methodParams;
		private readonly Parameters rankingParams;

		public RegressionWithRankingMultiSizes(RegressionMethod method, RegressionFeatureRankingMethod ranking,
			double factor, int maxFeatures, Parameters methodParams, Parameters rankingParams) {
			this.method = method;
			this.ranking = ranking;
			this.factor = factor;
			this.maxFeatures = maxFeatures;
			this.methodParams = methodParams;
			this.rankingParams = rankingParams;
		}

		/// <summary>
		/// min(n, maxFeatures), then each size the previous divided by the factor and rounded, one
		/// less where rounding gives the same, down to 1: 10 by 1.414 gives 10, 7, 5, 4, 3, 2, 1.
		/// </summary>
		public int[] GetSizes(int n) {
			List<int> sizes = new List<int> {Math.Min(n, maxFeatures)};
			while (sizes[sizes.Count - 1] > 1) {
				int last = sizes[sizes.Count - 1];
				sizes.Add(Math.Max(Math.Min((int) Math.Round(last / factor), last - 1), 1));
			}
			return sizes.ToArray();
		}

		/// <summary>Ranks once, then one model a size, in the order of GetSizes.</summary>
		public RegressionModel[] Train(BaseVector[] x, double[] y, IGroupDataProvider data) {
			int[] ranked = ranking.Rank(x, y, rankingParams, data, 1);
			return GetSizes(x[0].Length)
				.Select(size => SelectedFeaturesRegressionModel.Train(method, x, y, methodParams, Features.Top(ranked, size)))
				.ToArray();
		}
	}
}
