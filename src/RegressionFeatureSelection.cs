/*
 * Measures how cross-validated regression accuracy changes with the number of features kept, then
 * records a feature ranking on the input matrix. ProcessData reads the items, drops those without
 * a finite output value, and hands the rest to one of three cross-validation schemes. Each scheme
 * spreads its train/test splits over a ThreadDistributor. Every split trains a
 * RegressionWithRankingMultiSizes, which yields one model per feature-set size. Held-out
 * predictions are collected per size into shared lists guarded by a lock, and each size's
 * true/predicted pairs become one correlation in a supplementary table. Items of one sub-group are
 * never split between training and test within a split.
 */
using BaseLibS.Api;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Learning;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using NumPluginBase;
using NumPluginBase.Regression;
using NumPluginBase.RegressionRank;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginLearning {
	public class RegressionFeatureSelection : IMatrixProcessing {
		public bool HasButton => false;
		public Bitmap2 DisplayImage => null;
		public string Description => 
			"The regression error in cross-validation is monitored as a function of feature set sizes. "
			+ "Features can be selected according to several feature ranking methods.";
		public string HelpOutput => "";
		public string[] HelpSupplTables => new string[] { };
		public int NumSupplTables => 1;
		public string Name => "Regression feature optimization";
		public string Heading => "Learning";
		/// <summary>
		/// The activity is offered only when the build is not the public version.
		/// </summary>
		public bool IsActive => !Utils.BuildType.publicVersion;
		public float DisplayRank => 12;
		public string[] HelpDocuments => new string[] { };
		public int NumDocuments => 0;
		public string Url => "http://docs.example/doku.php?id=perseus:internal:activities:MatrixProcessing:Learning:RegressionFeatureSelection";

		/// <summary>
		/// The thread limit is simply the value the user entered in the thread-count parameter.
		/// </summary>
		public int GetMaxThreads(Parameters parameters) {
			return parameters.GetParam<int>("Number of threads").Value;
		}

		public Parameters GetParameters(IMatrixData mdata, ref string errorString) {
			var withRows = new Parameters(new Parameter[] {
					new SingleChoiceParam("Output") {
						Values = mdata.NumericColumnNames,
						Help =
							"Select here the numeric column that is used to define the y values of the items for which this is known. Unknown items should have no value in this column."
					},
					GetFeatureRankingParam(mdata, true)
			});
			var withColumns = new Parameters(new Parameter[] {
					new SingleChoiceParam("Output") {
						Values = mdata.NumericRowNames,
						Help =
							"Select here the numeric row that is used to define the y values of the items for which this is known. Unknown items should have no value in this row."
					},
					new SingleChoiceParam("Sub-classes") {
						Values = ArrayUtils.Concat(new[] { "<None>" }, mdata.CategoryRowNames),
						Help = "An additional grouping can be specified here indicating which items should never be separated in cross-validation. These could for instance be technical replicates."
					},
					GetFeatureRankingParam(mdata, false)
				});
			// "Items are in" defaults to index 1, Columns. Only the Columns branch offers a
			// Sub-classes choice, and each branch builds its own ranking sub-parameters for its
			// orientation.
			return new Parameters(new Parameter[] {
				new SingleChoiceWithSubParams("Items are in") {
					Values = new[] { "Rows", "Columns" },
					SubParams = new[] { withRows, withColumns },
					Value = 1,
					ParamNameWidth = 136,
					TotalWidth = 731,
					Help = "Items used for regression can either be in rows or in columns. In each case the respective other dimension of the matrix contains the features."
				},
				new SingleChoiceWithSubParams("Regression algorithm") {
					Values = RegressionMethods.GetAllNames(),
					SubParams = RegressionMethods.GetAllSubParameters(),
					ParamNameWidth = 136,
					TotalWidth = 731,
					Help = "Method used for learning the regression function from a training set and apply it to make predictions on a test set."
				},
				NumPluginUtils.GetCrossValidationParam(),
				new DoubleParam("Size reduction factor", 1.414) {Help = "The feature set will be iteratively reduced in size by this factor."},
				new IntParam("Max. number of features", 100000) { Help = "Only feature sets of this size or smaller are considered." },
				NumPluginUtils.GetNumberOfThreadsParam(8)
			});
		}

		public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables, ref IDocumentData[] documents, ProcessInfo processInfo) {
			ParameterWithSubParams<int> itemsAreInParam = param.GetParamWithSubParams<int>("Items are in");
			// Index 0 of the "Items are in" choice is Rows; any other index means items are
			// columns.
			var rows = itemsAreInParam.Value == 0;
			string errorString = RegressionProcessing.GetData(mdata, out BaseVector[] trainData, out double[] y, out string[][] subGroups, rows, itemsAreInParam.GetSubParameters());
			if (errorString != null) {
				processInfo.ErrString = errorString;
				return;
			}
			// Unknown outputs are dropped before anything else. For example, y = [1.2, NaN, ∞, 3]
			// keeps indices [0, 3], and all later arrays are subset with these same indices so
			// they stay aligned.
			var assignedInds = GetAssignedInds(y);
			if (assignedInds.Length == 0) {
				processInfo.ErrString = "There are no items with a valid output value.";
				return;
			}
			double[] yAssigned = ArrayUtils.SubArray(y, assignedInds);
			string[][] subGroupsAssigned = subGroups != null ? ArrayUtils.SubArray(subGroups, assignedInds) : null;
			errorString = NumPluginUtils.CheckSubGroups(subGroupsAssigned);
			if (errorString != null) {
				processInfo.ErrString = errorString;
				return;
			}
			var trainDataAssigned = ArrayUtils.SubArray(trainData, assignedInds);
			// The unique labels across all items form the value list that GetIntSubGroups maps
			// each item's labels against. Both stay null when no grouping is chosen.
			var subYValues = subGroupsAssigned != null ? ArrayUtils.UniqueValues(ArrayUtils.Concat(subGroupsAssigned)) : null;
			var subY = subGroupsAssigned != null ? NumPluginUtils.GetIntSubGroups(subYValues,
				subGroupsAssigned) : null;

			ParameterWithSubParams<int> regressionParam = param.GetParamWithSubParams<int>("Regression algorithm");
			RegressionMethod method = RegressionMethods.Get(regressionParam.Value);
			Parameters regressionParams = regressionParam.GetSubParameters();
			ParameterWithSubParams<int> rankingParam = itemsAreInParam.GetSubParameters().GetParamWithSubParams<int>("Feature ranking method");
			double sizeReductionFactor = param.GetParam<double>("Size reduction factor").Value;
			int maxNumFeatures = param.GetParam<int>("Max. number of features").Value;
			var featureRankingMethod = RegressionFeatureRankingMethods.Get(rankingParam.Value);
			Parameters featureRankingParams = rankingParam.GetSubParameters();
			RegressionWithRankingMultiSizes cwr = new RegressionWithRankingMultiSizes(method, featureRankingMethod, sizeReductionFactor,
				maxNumFeatures,
				regressionParams, featureRankingParams);
			ParameterWithSubParams<int> xValParams = param.GetParamWithSubParams<int>("Cross-validation type");
			// The feature count is the length of one item vector. Index 0 exists because an empty
			// assigned set has already returned.
			var sizes = cwr.GetSizes(trainDataAssigned[0].Length);
			var prov = new DataProvider(mdata, rows, assignedInds);
			// The cwr features are applied to the ORIGINAL data set, not the reduced one, therefore we need to keep track of the row indices.
			DoCrossValidation(xValParams, cwr, trainDataAssigned, yAssigned,
				subY, out List<double>[] resultTrue, out List<double>[] resultPredicted, prov, processInfo.NumThreads, processInfo);

			// Position i in values, sizes and the result lists refers to the same size, because
			// every cross-validation scheme allocates its lists from the same GetSizes call on the
			// same feature count.
			double[] values = new double[sizes.Length];
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = CalcCorrelation(resultTrue[i], resultPredicted[i]);
			}
			supplTables = new IMatrixData[1];
			var outMdata = (IMatrixData)mdata.CreateNewInstance();
			outMdata.ColumnNames = new List<string>(new[] {"Log10 size", "Correlation"});
			outMdata.ColumnDescriptions = new List<string>(new[] { "Log10 size", "Correlation" });
			// Each size gets one row, with log10 of the size in column 0 and the correlation in
			// column 1. For example, size 100 gives 2.
			outMdata.Values.Init(values.Length, 2);
			for (int i = 0; i < values.Length; i++)
			{
				outMdata.Values.Set(i, 1, values[i]);
				outMdata.Values.Set(i, 0, Math.Log10(sizes[i]));
			}
			supplTables[0] = outMdata;
			// This ranking uses all assigned items at once, independent of the cross-validation
			// splits, and its result is what gets written back to the matrix.
			var selectedFeatures = featureRankingMethod.Rank(trainDataAssigned, yAssigned, featureRankingParams, prov, 1);
			double[] ranks = new double[trainDataAssigned[0].Length];
			for (int i = 0; i < trainDataAssigned[0].Length; i++) {
				// Array.IndexOf gives each feature's position in the ranked list: 0 for the first,
				// and -1 if the ranking leaves the feature out.
				ranks[i] = Array.IndexOf(selectedFeatures, i);
			}
			// Ranks are per feature. When items are rows the features are columns, so the ranks go
			// into a new numeric row, and the other way round for columns.
			if (rows) {
				mdata.AddNumericRow("Ranks", "Feature ranking", ranks);
			} else {
				mdata.AddNumericColumn("Ranks", "Feature ranking", ranks);
			}
		}

		// Until unit tests are set up, these have to be package instead of private
		internal static double CalcCorrelation(IList<double> x, IList<double> y)
		{
			return ArrayUtils.Correlation(x, y);
		}

		private static int[] GetAssignedInds(double[] output) {
			var inds = new List<int>();
			for (int i = 0; i < output.Length; i++) {
				if (!double.IsNaN(output[i]) && !double.IsInfinity(output[i])) {
					inds.Add(i);
				}
			}
			return inds.ToArray();
		}

		private static void DoCrossValidation(ParameterWithSubParams<int> cvParams,
			RegressionWithRankingMultiSizes cwr, IList<BaseVector> trainData, IList<double> y,
			IList<int> subY, 
			out List<double>[] resultTrue, out List<double>[] resultPredicted, DataProvider data,
			int nthreads, ProcessInfo processInfo) {
			Parameters subParams = cvParams.GetSubParameters();
			// The transformed sub-groups are arrays of item indices; each array is one unit that
			// the schemes below hold out or train on as a whole.
			var subGroupsTrans = NumPluginUtils.TransformSubGroups(subY, y.Count);
			// Case numbers follow the order of choices in the cross-validation parameter, matching
			// the three scheme names.
			switch (cvParams.Value) {
				case 0: {
						LeaveOneOutCrossValidation(cwr, trainData,
							y, subGroupsTrans, out resultTrue, out resultPredicted, data, nthreads, processInfo);
					}
					break;
				case 1: {
						int n = subParams.GetParam<int>("n").Value;
						NfoldCrossValidation(cwr, trainData, y, subGroupsTrans, n, out resultTrue, out resultPredicted, data, nthreads, processInfo);
					}
					break;
				case 2: {
						int numberOfRepeats = subParams.GetParam<int>("Number of repeats").Value;
						int testSetPercentage = subParams.GetParam<int>("Test set percentage").Value;
						RandomSamplingCrossValidation(cwr, trainData, y, subGroupsTrans, testSetPercentage, numberOfRepeats, out resultTrue, out resultPredicted, data, nthreads, processInfo);
					}
					break;
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Multiple tasks add to the same per-size lists at once.
		/// </summary>
		private static void Update(double ypred, double y,
			ICollection<double> resultTrue, ICollection<double> resultPredicted) {
			// Both appends happen under one lock on that size's predicted list, so entry k of the
			// true list and entry k of the predicted list always come from the same item. Tasks
			// writing to different sizes do not block each other.
			lock (resultPredicted) {
				resultTrue.Add(y);
				resultPredicted.Add(ypred);
			}
		}

		private static void RandomSamplingCrossValidation(RegressionWithRankingMultiSizes cwr, IList<BaseVector> x,
			IList<double> y, IList<int[]> subGroups, int testSetPercentage, int numberOfRepeats, out List<double>[] resultTrue,
			out List<double>[] resultPredicted, DataProvider data, int nthreads, ProcessInfo processInfo) {
			// Allocates one empty pair of lists per feature-set size before any task runs, so
			// tasks only append and never create lists.
			var sizes = cwr.GetSizes(x[0].Length);
			var resultTrue1 = new List<double>[sizes.Length];
			var resultPredicted1 = new List<double>[sizes.Length];
			for (int i = 0; i < sizes.Length; i++)
			{
				resultTrue1[i] = new List<double>();
				resultPredicted1[i] = new List<double>();
			}
			// n counts sub-groups, not items, so the test percentage is a share of groups.
			var n = subGroups.Count;
			// Math.Round rounds halves to even, and at least one group is always tested. For
			// example, 25 groups at 10% gives 2.5, which rounds to 2. With 5 groups at 10%, 0.5
			// rounds to 0 and is then raised to 1.
			var testSetSize = Math.Max((int) Math.Round(n * testSetPercentage/100.0), 1);

			NumPluginUtils.GetRandomSamplingSubsets(testSetSize, n, out int[][] trainingSets,
				out int[][] testSets, numberOfRepeats);
			// One task runs per repeat. An item may be tested in several repeats, and each time it
			// adds another pair to the lists.
			var td = new ThreadDistributor(nthreads, trainingSets.Length, i => CalcRandomSampling(i, subGroups, trainingSets, testSets, cwr, data, x, y, resultTrue1, resultPredicted1));
			processInfo.threadDistributors.Add(td);
			td.Start();
			resultTrue = resultTrue1;
			resultPredicted = resultPredicted1;
		}

		private static void CalcRandomSampling(int i, IList<int[]> subGroups, int[][] trainingSets, int[][] testSets, RegressionWithRankingMultiSizes 
			cwr, DataProvider data, IList<BaseVector> x, IList<double> y, List<double>[] resultTrue,
			List<double>[] resultPredicted) {
			// testSets hold group indices; concatenating the selected groups expands them to item
			// indices.
			var testSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, testSets[i]));
			var trainSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, trainingSets[i]));
			// The model sequence sees only the training items. SubIndices restricts the provider
			// to those same items in the same order, so ranking methods can still reach the
			// matching original matrix positions.
			var cwrSeq = cwr.Train(ArrayUtils.SubArray(x, trainSet), ArrayUtils.SubArray(y, trainSet), data.SubIndices(trainSet));
			foreach (int j in testSet) {
				// cwrSeq holds one model per feature-set size, and the l-th model's predictions go
				// to the l-th pair of lists.
				for (int l = 0; l < cwrSeq.Length; l++) {
					double ypred = cwrSeq[l].Predict(x[j]);
					Update(ypred, y[j], resultTrue[l], resultPredicted[l]);
				}
			}
		}

		private static void NfoldCrossValidation(RegressionWithRankingMultiSizes cwr, IList<BaseVector> x, IList<double> y, IList<int[]> subGroups, int n,
			out List<double>[] resultTrue, out List<double>[] resultPredicted, DataProvider data, int nthreads, ProcessInfo processInfo) {
			var sizes = cwr.GetSizes(x[0].Length);
			var resultTrue1 = new List<double>[sizes.Length];
			var resultPredicted1 = new List<double>[sizes.Length];
			for (int i = 0; i < sizes.Length; i++) {
				resultTrue1[i] = new List<double>();
				resultPredicted1[i] = new List<double>();
			}
			// Each entry lists the group indices that form one fold.
			int[][] nFoldGroups = NumPluginUtils.GetNfoldSubGroups(subGroups.Count, n);
			// One task per fold, and each fold is tested exactly once.
			var td = new ThreadDistributor(nthreads, nFoldGroups.Length, i => CalcNfold(i, subGroups, nFoldGroups, cwr, data, x, y, resultTrue1, resultPredicted1));
			processInfo.threadDistributors.Add(td);
			td.Start();
			resultTrue = resultTrue1;
			resultPredicted = resultPredicted1;
		}

		private static void CalcNfold(int i, IList<int[]> subGroups, int[][] nFoldGroups,
			RegressionWithRankingMultiSizes cwr, DataProvider data, IList<BaseVector> x, IList<double> y,
			List<double>[] resultTrue, List<double>[] resultPredicted) {
			var testSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, nFoldGroups[i]));
			// Training uses every fold except fold i, flattened first to group indices and then to
			// item indices.
			var trainSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups,
				ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(nFoldGroups, i))));
			var cwrSeq = cwr.Train(ArrayUtils.SubArray(x, trainSet), ArrayUtils.SubArray(y, trainSet), data.SubIndices(trainSet));
			foreach (int j in testSet) {
				for (int l = 0; l < cwrSeq.Length; l++) {
					double ypred = cwrSeq[l].Predict(x[j]);
					Update(ypred, y[j], resultTrue[l], resultPredicted[l]);
				}
			}
		}

		private static void LeaveOneOutCrossValidation(RegressionWithRankingMultiSizes cwr, IList<BaseVector> x, IList<double> y,
			IList<int[]> subGroups, out List<double>[] resultTrue, out List<double>[] resultPredicted,
			DataProvider data, int nthreads, ProcessInfo processInfo) {
			var sizes = cwr.GetSizes(x[0].Length);
			var resultTrue1 = new List<double>[sizes.Length];
			var resultPredicted1 = new List<double>[sizes.Length];
			for (int i = 0; i < sizes.Length; i++)
			{
				resultTrue1[i] = new List<double>();
				resultPredicted1[i] = new List<double>();
			}
			// One task per sub-group, so the model sequence is retrained as many times as there
			// are groups.
			var td = new ThreadDistributor(nthreads, subGroups.Count, i => CalcLeaveOneOut(i, subGroups, cwr, data, x, y, resultTrue1, resultPredicted1));
			processInfo.threadDistributors.Add(td);
			td.Start();
			resultTrue = resultTrue1;
			resultPredicted = resultPredicted1;
		}

		private static void CalcLeaveOneOut(int i, IList<int[]> subGroups, RegressionWithRankingMultiSizes cwr, DataProvider data, IList<BaseVector> x, IList<double> y, List<double>[] resultTrue, List<double>[] resultPredicted) {
			var testSet = subGroups[i];
			// The held-out unit is a whole group, and training uses all remaining groups.
			var trainSet = ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(subGroups, i));
			var cwrSeq = cwr.Train(ArrayUtils.SubArray(x, trainSet), ArrayUtils.SubArray(y, trainSet), data.SubIndices(trainSet));
			foreach (int j in testSet) {
				for (int l = 0; l < cwrSeq.Length; l++) {
					double ypred = cwrSeq[l].Predict(x[j]);
					Update(ypred, y[j], resultTrue[l], resultPredicted[l]);
				}
			}
		}

		private static SingleChoiceWithSubParams GetFeatureRankingParam(IMatrixData mdata, bool rows) {
			// The DataProvider is built without an index subset, so ranking sub-parameters are set
			// up against the whole matrix in the given orientation.
			return new SingleChoiceWithSubParams("Feature ranking method") {
				Values = RegressionFeatureRankingMethods.GetAllNames(),
				SubParams = RegressionFeatureRankingMethods.GetAllSubParameters(new DataProvider(mdata, rows)),
				ParamNameWidth = 136,
				TotalWidth = 731,
				Help = "The method used for selecting features prior to training the regression model."
			};
		}

	}
}
