using System;
using System.Collections.Generic;
using BaseLibS.Api;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Num.Learning;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using NumPluginBase;
using NumPluginBase.Regression;
using NumPluginBase.RegressionRank;
using Utils;

namespace PluginLearning {
	/// <summary>
	/// Matrix processing that produces no supplementary tables or documents; its only output is the
	/// rewritten input matrix.
	/// </summary>
	public class RegressionParameterOptimization : IMatrixProcessing {
		public bool HasButton {
			get { return false; }
		}

		public Bitmap2 DisplayImage {
			get { return null; }
		}

		public string Description {
			get { return "The cross-validation performance is monitored as a function of one or two parameters of the regression or feature selection algorithms."; }
		}

		public string Name {
			get { return "Regression parameter optimization"; }
		}

		public string Heading {
			get { return "Learning"; }
		}

		public bool IsActive {
			// Shown only in builds where BuildType.publicVersion is false.
			get { return !BuildType.publicVersion; }
		}

		public float DisplayRank {
			get { return 13; }
		}

		public string HelpOutput {
			get { return ""; }
		}

		public string[] HelpSupplTables {
			get { return new string[0]; }
		}

		public int NumSupplTables {
			get { return 0; }
		}

		public string[] HelpDocuments {
			get { return new string[0]; }
		}

		public int NumDocuments {
			get { return 0; }
		}

		public string Url {
			get {
				return
					"http://docs.example/doku.php?id=perseus:internal:activities:MatrixProcessing:Learning:RegressionParameterOptimization";
			}
		}

		/// <summary>
		/// The thread count comes from the top-level thread parameter that GetParameters appends
		/// last.
		/// </summary>
		public int GetMaxThreads(Parameters parameters) {
			return parameters.GetParam<int>("Number of threads").Value;
		}		

		/// <summary>
		/// Builds two parallel parameter sets, one for items in rows and one for items in columns;
		/// only the column variant offers a "Sub-classes" grouping. Each call to GetSubParameters
		/// creates fresh parameter objects, so the two branches keep separate scan-choice lists and
		/// handlers.
		/// </summary>
		public Parameters GetParameters(IMatrixData mdata, ref string errorString) {
			var param = new List<Parameter> {
				new SingleChoiceParam("Output") {
					Values = mdata.NumericColumnNames,
					Help =
						"Select here the numeric column that is used to define the y values of the items for which this is known. Unknown items should have no value in this column."
				}
			};
			param.AddRange(GetSubParameters(mdata, true));
			var rowsParams = new Parameters(param);
			param = new List<Parameter> {
				new SingleChoiceParam("Output") {
					Values = mdata.NumericRowNames,
					Help =
						"Select here the numeric row that is used to define the y values of the items for which this is known. Unknown items should have no value in this row."
				},
				new SingleChoiceParam("Sub-classes") {
					Values = ArrayUtils.Concat(new[] {"<None>"}, mdata.CategoryRowNames),
					Help =
						"An additional grouping can be specified here indicating which items should never be separated in cross-validation. These could for instance be technical replicates."
				}
			};
			param.AddRange(GetSubParameters(mdata, false));
			var colsParams = new Parameters(param);
			param = new List<Parameter>();
			// Index 0 is "Rows" and index 1 "Columns", matching the rows test in ProcessData;
			// Value = 1 preselects columns.
			var colRowParam = new SingleChoiceWithSubParams("Items are in") {
				Values = new[] {"Rows", "Columns"},
				SubParams = new[] {rowsParams, colsParams},
				Value = 1,
				ParamNameWidth = 136,
				TotalWidth = 731,
				Help =
					"Items used for regression can either be in rows or in columns. In each case the respective other dimension of the matrix contains the features."
			};
			param.Add(colRowParam);			
			param.Add(NumPluginUtils.GetCrossValidationParam());
			param.Add(NumPluginUtils.GetNumberOfThreadsParam(8));
			return new Parameters(param);
		}

		/// <summary>
		/// Reads the items, drops those without a usable output, sets up the regression with
		/// optional feature ranking, then runs a cross-validation for every grid point and
		/// overwrites mdata with the results.
		/// </summary>
		public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables,
			ref IDocumentData[] documents, ProcessInfo processInfo) {
			var colRowparam = param.GetParamWithSubParams<int>("Items are in");			
			var rows = colRowparam.Value == 0;
			var cparams = colRowparam.GetSubParameters();
			string errString;
			double[] output;
			string[][] subGroups;
			BaseVector[] trainData;
			// A non-null return is an error message; it is reported through processInfo and
			// nothing is changed.
			errString = RegressionProcessing.GetData(mdata, out trainData, out output, out subGroups, rows, cparams);
			if (errString != null) {
				processInfo.ErrString = errString;
				return;
			}
			// Items whose output is NaN or infinite are dropped; y, subY and x are all cut with
			// the same index array so position k refers to the same item in each.
			var assignedInds = GetAssignedInds(output);
			if (assignedInds.Length == 0) {
				processInfo.ErrString = "There are no items with a valid output value.";
				return;
			}
			var y = output.SubArray(assignedInds);
			var subY = subGroups != null ? subGroups.SubArray(assignedInds) : null;
			errString = NumPluginUtils.CheckSubGroups(subY);
			if (errString != null) {
				processInfo.ErrString = errString;
				return;
			}
			var x = trainData.SubArray(assignedInds);
			// Text sub-class labels are reduced to their distinct values and mapped to integer
			// group ids for the cross-validation splitting.
			var uniqueSubgroups = subY != null ? ArrayUtils.UniqueValues(ArrayUtils.Concat(subY)) : null;
			var subgroupInt = subY != null ? NumPluginUtils.GetIntSubGroups(uniqueSubgroups, subY) : null;
			//Prepare parameters
			var regressionParam = cparams.GetParamWithSubParams<int>("Regression algorithm");
			var method = RegressionMethods.Get(regressionParam.Value);
			var regressionSubParams = regressionParam.GetSubParameters();
			RegressionFeatureRankingMethod featureRanker = null;
			Parameters featureRankingParams = null;
			var numberOfFeatures = 0;
			var featureSelectionParam = cparams.GetParamWithSubParams<int>("Feature selection");
			// Choice 1 is "From feature ranking"; otherwise featureRanker and featureRankingParams
			// stay null and numberOfFeatures stays 0.
			if (featureSelectionParam.Value == 1) {
				var featSelParams = featureSelectionParam.GetSubParameters();
				var featureRankingParam = featSelParams.GetParamWithSubParams<int>("Feature ranking method");
				featureRanker = RegressionFeatureRankingMethods.Get(featureRankingParam.Value);
				featureRankingParams = featureRankingParam.GetSubParameters();
				numberOfFeatures = featureSelectionParam.GetSubParameters().GetParam<int>("Number of features").Value;
			}
			var rWr = new RegressionWithRanking(method, featureRanker, numberOfFeatures, regressionSubParams,
				featureRankingParams);
			// The cross-validation choice lives at the top level of param, while everything else
			// is read from the selected rows/columns branch.
			var cvparam = param.GetParamWithSubParams<int>("Cross-validation type");
			var scanTypeParam = cparams.GetParamWithSubParams<int>("Parameter scan type");
			// Choice 1 of "Parameter scan type" is the two-dimensional scan.
			var twoParams = scanTypeParam.Value == 1;
			var scanParams = scanTypeParam.GetSubParameters();
			// The data provider is limited to the assigned items so its indices line up with x and
			// y.
			var dataProvider = new DataProvider(mdata, rows, assignedInds);
			if (twoParams) {
				var rvalues = new List<double>();
				var cvalues = new List<double>();
				var orvalues = new List<double>();
				string rParamName, cParamName;
				Parameter rParam, cParam;
				bool rIsIParam, cIsIParam, rIsFeatSelParam, cIsFeatSelParam;
				int rNumValues, cNumValues;
				double rStep, cStep;
				bool rAdd, cAdd;
				double[] rValues, cValues;				
				var paramString1 = scanParams.GetParam<int>("Parameter 1").StringValue;
				// Step type choice 0 is "Additive", so the comparison yields true for additive
				// steps.
				SetValues(out rParamName, out rParam, out rIsIParam, out rIsFeatSelParam, out rNumValues, out rStep, out rAdd, out rValues, paramString1, scanParams.GetParam<int>("Number of values 1").Value, scanParams.GetParam<double>("Step size 1").Value, scanParams.GetParam<int>("Step type 1").Value==0, regressionSubParams, featureRankingParams);
				var paramString2 = scanParams.GetParam<int>("Parameter 2").StringValue;
				// The check runs after the first grid is built but before any cross-validation, so
				// no work is done when both names match.
				if (paramString1.Equals(paramString2)) {
					processInfo.ErrString =
						"The two parameters to be scanned are identical. Please select two distinct parameters.";
					return;
				}
				SetValues(out cParamName, out cParam, out cIsIParam, out cIsFeatSelParam, out cNumValues, out cStep, out cAdd, out cValues, paramString2, scanParams.GetParam<int>("Number of values 2").Value, scanParams.GetParam<double>("Step size 2").Value, scanParams.GetParam<int>("Step type 2").Value==0, regressionSubParams, featureRankingParams);
				// Full grid with the first parameter in the outer loop: its value stays set while
				// the second one runs through all of its values. With 5 values each this gives 25
				// cross-validations and 25 result rows.
				for (var rCnt = 0; rCnt < rNumValues; rCnt++) {
					SetParameterValue(rParam, rIsIParam, rValues[rCnt]);
					for (var cCnt = 0; cCnt < cNumValues; cCnt++) {
						SetParameterValue(cParam, cIsIParam, cValues[cCnt]);
						List<double> resultTrue;
						List<double> resultPredicted;
						DoCrossValidation(cvparam, rWr, x, y, subgroupInt, out resultTrue, out resultPredicted,
							dataProvider,
							processInfo.NumThreads,
							processInfo);
						// One correlation per grid point, computed over all true/predicted pairs
						// pooled from every split.
						var meanCorrelation = RegressionFeatureSelection.CalcCorrelation(resultTrue, resultPredicted);
						rvalues.Add(rValues[rCnt]);
						cvalues.Add(cValues[cCnt]);
						orvalues.Add(meanCorrelation);
					}
				}
				// The input matrix is discarded and rebuilt as one row per grid point: first
				// value, second value, correlation.
				mdata.Clear();
				mdata.Values.Init(rvalues.Count, 3);
				for (var cnt = 0; cnt < rvalues.Count; cnt++) {
					mdata.Values.Set(cnt, 0, rvalues[cnt]);
					mdata.Values.Set(cnt, 1, cvalues[cnt]);
					mdata.Values.Set(cnt, 2, orvalues[cnt]);
				}
				mdata.ColumnNames = new List<string>(new[] { rParamName, cParamName, "Correlation"});
				mdata.ColumnDescriptions = new List<string>(new[] { rParamName, cParamName, "Correlation"});
			} else {
				var values = new List<double>();
				var orvalues = new List<double>();
				string paramName;
				Parameter parameter;
				bool isIParam, isFeatSelParam;
				int numValues;
				double step;
				bool add;
				double[] paramValues;				
				// One-dimensional scan: same flow as the grid above with a single parameter.
				SetValues(out paramName, out parameter, out isIParam, out isFeatSelParam, out numValues, out step, out add, out paramValues, scanParams.GetParam<int>("Parameter").StringValue, scanParams.GetParam<int>("Number of values").Value, scanParams.GetParam<double>("Step size").Value, scanParams.GetParam<int>("Step type").Value==0, regressionSubParams, featureRankingParams);
				for (var cnt = 0; cnt < numValues; cnt++) {
					SetParameterValue(parameter, isIParam, paramValues[cnt]);
					List<double> resultTrue;
					List<double> resultPredicted;					
					DoCrossValidation(cvparam, rWr, x, y, subgroupInt, out resultTrue, out resultPredicted, dataProvider,
						processInfo.NumThreads,
						processInfo);
					var meanCorrelation = RegressionFeatureSelection.CalcCorrelation(resultTrue, resultPredicted);
					values.Add(paramValues[cnt]);
					orvalues.Add(meanCorrelation);
				}
				// Rebuilt as one row per tried value with two columns: the value and its
				// correlation.
				mdata.Clear();
				mdata.Values.Init(values.Count, 2);
				for (var cnt = 0; cnt < values.Count; cnt++) {
					mdata.Values.Set(cnt, 0, values[cnt]);
					mdata.Values.Set(cnt, 1, orvalues[cnt]);
					mdata.ColumnNames = new List<string>(new[] {paramName, "Correlation"});
					mdata.ColumnDescriptions = new List<string>(new[] {paramName, "Correlation"});
				}
			}
		}

		/// <summary>
		/// Integer parameters get the grid value rounded by Math.Round, which rounds halves to
		/// even, so 2.5 becomes 2 and 3.7 becomes 4.
		/// </summary>
		private static void SetParameterValue(Parameter param, bool isIntParam, double value) {
			if (isIntParam) {
				((IntParam) param).Value = (int) Math.Round(value);			
			} else {
				((DoubleParam) param).Value = value;				
			}
		}

		/// <summary>
		/// Turns a "Prefix:Name" choice into the parameter object and its list of values. The first
		/// value is the parameter's current setting; each next one adds the step or multiplies by
		/// it. Example: an int at 3, additive step 2, 4 values gives 3, 5, 7, 9; a double at 0.1
		/// with multiplicative step 10 and 3 values gives 0.1, 1, 10.
		/// </summary>
		private static void SetValues(out string paramName, out Parameter parameter, out bool isIntParam, out bool isFeatureSelectionParam, out int numValues, out double stepSize, out bool additive, out double[] paramValues, string paramString, int numVals, double step, bool add, Parameters regressionParams, Parameters rankerParams) {
			var parts = paramString.Split(':');
			// Any prefix other than "Regression" is looked up among the ranker parameters;
			// ParametersChanged produces only "Regression" and "Ranking".
			isFeatureSelectionParam = !parts[0].Equals("Regression");
			paramName = parts[1];
			numValues = numVals;
			stepSize = step;
			additive = add;
			parameter = isFeatureSelectionParam ? rankerParams.FindParameter(paramName) : regressionParams.FindParameter(paramName);
			isIntParam = parameter is IntParam;
			// Index 0 is always written, so numVals is expected to be at least 1.
			paramValues = new double[numVals];
			paramValues[0] = GetParameterValue(parameter, isIntParam);
			// Direction used when rounding stalls an integer grid: a non-negative additive step or
			// a factor of at least 1 counts as increasing.
			var doInc = additive ? stepSize >= 0 : stepSize >= 1;
			for (var cnt = 1; cnt < numVals; cnt++) {
				var value = additive ? paramValues[cnt - 1] + stepSize : paramValues[cnt - 1]*stepSize;
				// Rounding can repeat the previous value; it is then pushed one unit in the step
				// direction. Example: int at 1, factor 1.2: 1.2 rounds to 1, so 2; 2.4 rounds to
				// 2, so 3; 3.6 rounds to 4, giving 1, 2, 3, 4.
				if (isIntParam) {
					value = Math.Round(value);
					if (value == paramValues[cnt - 1]) {
						value = doInc ? value + 1 : value - 1;
					}
				}
				paramValues[cnt] = value;
			}
		}

		/// <summary>
		/// Reads the current setting as a double so int and double parameters share one grid array.
		/// </summary>
		private static double GetParameterValue(Parameter parameter, bool isIntParam) {
			return isIntParam ? ((IntParam) parameter).Value : ((DoubleParam) parameter).Value;
		}

		/// <summary>
		/// Fresh result lists are created on every call, so each grid point is scored only on its
		/// own predictions. Choice 0 is leave-one-out, 1 is n-fold and 2 is random sampling; the
		/// integer group ids are turned into lists of item indices, and these groups are the units
		/// held out together.
		/// </summary>
		private static void DoCrossValidation(ParameterWithSubParams<int> cvParams, RegressionWithRanking cwr,
			IList<BaseVector> trainData, IList<double> y, IList<int> subY, out List<double> resultTrue,
			out List<double> resultPredicted, DataProvider data, int nthreads, ProcessInfo processInfo) {
			resultTrue = new List<double>();
			resultPredicted = new List<double>();
			var subparams = cvParams.GetSubParameters();
			var subGrInds = NumPluginUtils.TransformSubGroups(subY, y.Count);
			switch (cvParams.Value) {
			case 0:
				LeaveOneOutCrossValidation(cwr, trainData, y, subGrInds, resultTrue, resultPredicted, data,
					nthreads,
					processInfo);
				break;
			case 1:
				NfoldCrossValidation(cwr, trainData, y, subGrInds, subparams.GetParam<int>("n").Value, resultTrue,
					resultPredicted, data, nthreads, processInfo);
				break;
			case 2:
				RandomSamplingCrossValidation(cwr, trainData, y, subGrInds, resultTrue, resultPredicted,
					subparams.GetParam<int>("Test set percentage").Value,
					subparams.GetParam<int>("Number of repeats").Value, data, nthreads, processInfo);
				break;
			default:
				throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Both lists are guarded by one lock on resultTrue, so each true value and its prediction
		/// are added as a pair and stay at matching positions across threads.
		/// </summary>
		private static void Update(double ypred, double y, ICollection<double> resultTrue,
			ICollection<double> resultPredicted) {
			lock (resultTrue) {
				resultTrue.Add(y);
				resultPredicted.Add(ypred);
			}
		}

		/// <summary>
		/// Repeated random splits of the groups into training and test sets, one training task per
		/// split.
		/// </summary>
		private static void RandomSamplingCrossValidation(RegressionWithRanking cwr, IList<BaseVector> x,
			IList<double> y, IList<int[]> subGroups, List<double> resultTrue, List<double> resultPredicted,
			int testSetPercentage, int numberOfRepeats, DataProvider data, int nthreads, ProcessInfo processInfo) {
			var ngroups = subGroups.Count;
			// Rounded and kept at 1 or more, so the test set is never empty. For example, 10 groups
			// at 30 percent give 3 test groups.
			var ntest = Math.Max((int) Math.Round(ngroups*testSetPercentage/100.0), 1);
			int[][] trainingSets;
			int[][] testSets;
			// Produces one training set and one matching test set per repeat, each as indices into
			// subGroups.
			NumPluginUtils.GetRandomSamplingSubsets(ntest, ngroups, out trainingSets, out testSets, numberOfRepeats,
				null, 0);
			// The distributor is registered with processInfo before it is started.
			var td = new ThreadDistributor(nthreads, trainingSets.Length, i => CalcRandomSampling(i, subGroups, trainingSets, testSets, cwr, data, x, y, resultTrue, resultPredicted));
			processInfo.threadDistributors.Add(td);
			td.Start();
		}

		/// <summary>
		/// Trains on the items of the training groups of split i and predicts every item of its
		/// test groups. An item that falls into several test sets adds one pair per split.
		/// </summary>
		private static void CalcRandomSampling(int i, IList<int[]> subGroups, int[][] trainingSets, int[][] testSets,
			RegressionWithRanking cwr, DataProvider data, IList<BaseVector> x, IList<double> y,
			List<double> resultTrue, List<double> resultPredicted) {						
			var testInds = ArrayUtils.Concat(subGroups.SubArray(testSets[i]));
			var cvset = ArrayUtils.Concat(subGroups.SubArray(trainingSets[i]));
			// The data provider is narrowed to the same training items, so feature ranking sees
			// only the training part of the split.
			var rmodel = cwr.Train(x.SubArray(cvset), y.SubArray(cvset), data.SubIndices(cvset));
			foreach (var ind in testInds) {
				var ypred = rmodel.Predict(x[ind]);
				Update(ypred, y[ind], resultTrue, resultPredicted);
			}
		}

		/// <summary>
		/// Splits the groups into n folds and runs one task per fold.
		/// </summary>
		private static void NfoldCrossValidation(RegressionWithRanking cwr, IList<BaseVector> x, IList<double> y,
			IList<int[]> subGroups, int n, List<double> resultTrue, List<double> resultPredicted, DataProvider data, int nthreads, ProcessInfo processInfo) {
			var ngroups = subGroups.Count;
			var nfoldSets = NumPluginUtils.GetNfoldSubGroups(ngroups, n);
			var td = new ThreadDistributor(nthreads, nfoldSets.Length, i => CalcNfold(i, subGroups, nfoldSets, cwr, data, x, y,
				resultTrue, resultPredicted));
			processInfo.threadDistributors.Add(td);
			td.Start();
		}

		/// <summary>
		/// Predicts the items of fold i with a model trained on every other fold.
		/// </summary>
		private static void CalcNfold(int i, IList<int[]> subGroups, int[][] nfoldSets, RegressionWithRanking cwr,
			DataProvider data, IList<BaseVector> x, IList<double> y, List<double> resultTrue,
			List<double> resultPredicted) {
			var testInds = ArrayUtils.Concat(subGroups.SubArray(nfoldSets[i]));
			// The training set is the union of all other folds' groups, flattened to item indices.
			var cvset = ArrayUtils.Concat(subGroups.SubArray(ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(nfoldSets, i))));
			var rmodel = cwr.Train(x.SubArray(cvset), y.SubArray(cvset), data.SubIndices(cvset));
			foreach (var ind in testInds) {
				var ypred = rmodel.Predict(x[ind]);
				Update(ypred, y[ind], resultTrue, resultPredicted);
			}
		}

		/// <summary>
		/// Leave-one-group-out: one task per group.
		/// </summary>
		private static void LeaveOneOutCrossValidation(RegressionWithRanking cwr, IList<BaseVector> x,
			IList<double> y, IList<int[]> subGroups, List<double> resultTrue, List<double> resultPredicted, DataProvider data, int nthreads, ProcessInfo processInfo) {
			var td = new ThreadDistributor(nthreads, subGroups.Count,
				i => CalcLeaveOneOut(i, subGroups, cwr, data, x, y, resultTrue, resultPredicted));
			processInfo.threadDistributors.Add(td);
			td.Start();
		}

		/// <summary>
		/// Trains on all groups except group i and predicts each item of group i.
		/// </summary>
		private static void CalcLeaveOneOut(int i, IList<int[]> subGroups, RegressionWithRanking cwr, DataProvider data,
			IList<BaseVector> x, IList<double> y, List<double> resultTrue, List<double> resultPredicted) {
			var subGroup = subGroups[i];
			var cvset = ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(subGroups, i));
			var rmodel = cwr.Train(x.SubArray(cvset), y.SubArray(cvset), data.SubIndices(cvset));
			foreach (var ind in subGroup) {
				var ypred = rmodel.Predict(x[ind]);
				Update(ypred, y[ind], resultTrue, resultPredicted);
			}
		}

		/// <summary>
		/// Keeps indices whose output is finite. Example: [1.0, NaN, 2.0, +Infinity] gives [0, 2];
		/// an all-NaN column gives an empty array, which ProcessData reports as an error.
		/// </summary>
		private static int[] GetAssignedInds(double[] output) {
			var inds = new List<int>();
			for (var cnt = 0; cnt < output.Length; cnt++) {
				if (double.IsNaN(output[cnt]) || double.IsInfinity(output[cnt])) {
					continue;
				}
				inds.Add(cnt);
			}
			return inds.ToArray();
		}

		/// <summary>
		/// Creates the algorithm, feature-selection and scan-type parameters for one item
		/// orientation. The "Parameter", "Parameter 1" and "Parameter 2" choices start without
		/// values; the handlers attached below fill them.
		/// </summary>
		private static IEnumerable<Parameter> GetSubParameters(IMatrixData mdata, bool rows) {
			var regressionParam = new SingleChoiceWithSubParamsWf("Regression algorithm") {
				Values = RegressionMethods.GetAllNames(),
				SubParams = RegressionMethods.GetAllSubParameters(),
				ParamNameWidth = 136,
				TotalWidth = 731,
				Help =
					"Method used for learning the regression function from a training set and apply it to make predictions on a test set."
			};
			// The ranker sub-parameters are built from a data provider over all items in the
			// chosen orientation.
			var rankingParam = new SingleChoiceWithSubParamsWf("Feature ranking method") {
				Values = RegressionFeatureRankingMethods.GetAllNames(),
				SubParams =
					RegressionFeatureRankingMethods.GetAllSubParameters(new DataProvider(mdata, rows)),
				Help = "The method used for selecting features prior to training the regression model."
			};
			var parameterParam = new SingleChoiceParamWf("Parameter") {Help = "Which parameter should be scanned."};
			var p1 = new SingleChoiceParamWf("Parameter 1") {Help = "First parameter that is going to be scanned."};
			var p2 = new SingleChoiceParamWf("Parameter 2") {Help = "Second parameter that is going to be scanned."};
			var featureSelectionParam = new SingleChoiceWithSubParamsWf("Feature selection") {
				Values = new[] {"None", "From feature ranking"}, SubParams = new[] {new Parameters(), new Parameters(new Parameter[] {rankingParam, new IntParam("Number of features", 100) {Help = "Number of best features taken from the feature ranking."}})},
				ParamNameWidth = 136, TotalWidth = 731,
				Help = "Specify here if a feature selection method should be applied prior to regression. The feature selection algorithm will be applied in cross-validation only to the training set in the respective cross-validation sampling."
			};
			// All three handlers share the same choice objects, so changing any of them rebuilds
			// the scan lists from the current state of all three.
			regressionParam.SetValueChangedHandlerForSubParams(
				() => ParametersChanged(new[] {parameterParam, p1, p2}, regressionParam, rankingParam, featureSelectionParam));
			rankingParam.SetValueChangedHandlerForSubParams(
				() => ParametersChanged(new[] {parameterParam, p1, p2}, regressionParam, rankingParam, featureSelectionParam));
			featureSelectionParam.SetValueChangedHandlerForSubParams(
				() => ParametersChanged(new[] {parameterParam, p1, p2}, regressionParam, rankingParam, featureSelectionParam));			
			// The scan-type branches hold the one-dimensional and two-dimensional settings read by
			// ProcessData; the regression and feature-selection parameters are listed first.
			var result = new List<Parameter>
			{
				regressionParam, featureSelectionParam,
				new SingleChoiceWithSubParams("Parameter scan type") {
					Values = new[] {"One-dimensional scan", "Two-dimensional scan"},
					SubParams =
						new[] {
							new Parameters(new Parameter[] {parameterParam, new IntParam("Number of values", 5) {Help = "Number of values that will be chosen for this parameter."}, 
								new DoubleParam("Step size", 1) {Help = "Update increment for this parameter."}, 
								new SingleChoiceParam("Step type") {Values = new[] {"Additive", "Multiplicative"}, Help = "Whether the step size will be added or multiplied in each step."} }),
							new Parameters(new Parameter[] {p1, new IntParam("Number of values 1", 5) {Help = "Number of values that will be chosen for this parameter."}, 
								new DoubleParam("Step size 1", 1) {Help = "Update increment for this parameter."}, 
								new SingleChoiceParam("Step type 1") {Values = new[] {"Additive", "Multiplicative"}, Help = "Whether the step size will be added or multiplied in each step."},
								p2, new IntParam("Number of values 2", 5) {Help = "Number of values that will be chosen for this parameter."}, 
								new DoubleParam("Step size 2", 1) {Help = "Update increment for this parameter."}, 
								new SingleChoiceParam("Step type 2") {Values = new[] {"Additive", "Multiplicative"}, Help = "Whether the step size will be added or multiplied in each step."}})
						},
					ParamNameWidth = 136, TotalWidth = 731,
					Help = "Either a single parameter can be varied or two parameters can be scanned simultaneously."
				}
			};
			return result;
		}

		/// <summary>
		/// Rebuilds the list of scannable names: regression ints, regression doubles, then ranking
		/// ints and doubles. The ranking names are included only when featSelParam.Value2 is 1; for
		/// example a regression int named k shows as "Regression:k". Every scan choice gets the new
		/// list and is reset to its first entry.
		/// </summary>
		private static void ParametersChanged(IEnumerable<SingleChoiceParamWf> scp, IParameterWithSubParams regressionParam, IParameterWithSubParams rankingParam, SingleChoiceWithSubParams featSelParam) {
			var values = new List<string>();
			var rp1 = featSelParam.Value2 == 1 ? rankingParam : null;
			AddNames(values, GetAllIntSubParams(regressionParam), "Regression");
			AddNames(values, GetAllDoubleSubParams(regressionParam), "Regression");
			AddNames(values, GetAllIntSubParams(rp1), "Ranking");
			AddNames(values, GetAllDoubleSubParams(rp1), "Ranking");
			foreach (var sc in scp) {
				sc.Values = values;
				sc.Value = 0;
				sc.UpdateControlFromValue2();
			}
		}

		/// <summary>
		/// A null argument gives an empty array, which is how ParametersChanged leaves out the
		/// ranker when feature selection is off.
		/// </summary>
		internal static IntParam[] GetAllIntSubParams(IParameterWithSubParams p) {
			var result = new List<IntParam>();
			if (p != null) {
				AddIntSubParams(result, p.GetSubParameters());
			}
			return result.ToArray();
		}

		internal static DoubleParam[] GetAllDoubleSubParams(IParameterWithSubParams p) {
			var result = new List<DoubleParam>();
			if (p != null) {
				AddDoubleSubParams(result, p.GetSubParameters());
			}
			return result.ToArray();
		}

		/// <summary>
		/// Depth-first walk that also descends into nested parameters with sub-parameters,
		/// collecting int parameters at any depth.
		/// </summary>
		private static void AddIntSubParams(ICollection<IntParam> result, Parameters sp) {
			foreach (var param in sp.GetAllParameters()) {
				if (param is IntParam) {
					result.Add((IntParam) param);
				} else if (param is IParameterWithSubParams) {
					AddIntSubParams(result, ((IParameterWithSubParams) param).GetSubParameters());
				}
			}
		}

		/// <summary>
		/// Same walk as AddIntSubParams, collecting double parameters instead.
		/// </summary>
		private static void AddDoubleSubParams(ICollection<DoubleParam> result, Parameters sp) {
			foreach (var param in sp.GetAllParameters()) {
				if (param is DoubleParam) {
					result.Add((DoubleParam) param);
				} else if (param is IParameterWithSubParams) {
					AddDoubleSubParams(result, ((IParameterWithSubParams) param).GetSubParameters());
				}
			}
		}

		/// <summary>
		/// Each name is written as prefix, colon, parameter name, the form that SetValues splits
		/// again.
		/// </summary>
		private static void AddNames(ICollection<string> names, IEnumerable<Parameter> p, string prefix) {
			foreach (var parameter in p) {
				names.Add(prefix + ":" + parameter.Name);
			}
		}
	}
}
