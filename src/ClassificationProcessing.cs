/*
 * Trains a chosen classifier on items whose group is known, and can cross-validate those items,
 * predict items with no group, or both; items come from either the matrix rows or its columns.
 * GetParameters builds the settings tree, and ProcessData later looks up those settings by their
 * exact names, so the two must stay in step. ProcessData splits items into assigned and
 * unassigned, runs one of three cross-validation schemes and/or a single prediction model on
 * worker threads, then replaces the matrix with one row per item and one column per group. When
 * cross-validating it also returns a confusion matrix as the supplementary table. An optional step
 * fits each item as a mix of its winning group's mean and one other group's mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Param;
using BaseLibS.Api;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Learning;
using BaseLibS.Num.Matrix;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using NumPluginBase;
using NumPluginBase.Classification;
using NumPluginBase.ClassificationRank;
using NumPluginBase.Distance;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using PerseusPluginLib.Utils;
using Utils;

namespace PluginLearning {
	/// <summary>
	/// Stateless apart from the closures it attaches to parameters, so one instance can serve
	/// repeated runs; the single supplementary table slot holds the confusion matrix.
	/// </summary>
	public class ClassificationProcessing : IMatrixProcessing {
		public bool HasButton => false;
		public Bitmap2 DisplayImage => null;
		public string Description =>
			"This activity does cross-validation of assigned items and/or prediction of unassigned items with "
			+ "a classification algorithm of the user's choice. Items can be in rows or columns.";
		public string Name => "Classification (cross-validation and prediction)";
		public string Heading => "Learning";
		public bool IsActive => true;
		public float DisplayRank => 1;
		public string HelpOutput => "";
		public int NumSupplTables => 1;
		public string[] HelpSupplTables => new[] { "" };
		public int NumDocuments => 0;
		public string[] HelpDocuments => new[] { "" };
		public string Url => "http://docs.example/doku.php?id=perseus:user:activities:MatrixProcessing:Learning:ClassificationProcessing";

		/// <summary>
		/// The name read here must match the thread parameter that
		/// NumPluginUtils.GetNumberOfThreadsParam adds in GetParameters.
		/// </summary>
		public int GetMaxThreads(Parameters parameters) {
			return parameters.GetParam<int>("Number of threads").Value;
		}

		/// <summary>
		/// Builds two parallel sub-parameter sets, one for items in rows and one for items in
		/// columns, each with its own class selector and feature-selection block. Only the column
		/// set offers "Sub-classes", which is why GetData receives the chosen sub-parameters rather
		/// than fixed names.
		/// </summary>
		public Parameters GetParameters(IMatrixData mdata, ref string errorString) {
			DictionaryIntValueParam rowNumOfFeat, colNumOfFeat;
			BoolWithSubParams rowGroupWiseFeat, colGroupWiseFeat;
			var selectionRow = GetFeatureSelectionParams(mdata, true, out rowNumOfFeat, out rowGroupWiseFeat);
			var rowClasses = new SingleChoiceParam("Classes")
			{
				Values = mdata.CategoryColumnNames,
				Help = "Select here the category column that is used to define the grouping of the items with known group assignment. Unknown items should have no value in this column."
			};
			// Whenever a different class column is chosen, the group-wise feature dictionary is
			// re-keyed with that column's category values, so per-group feature counts always
			// refer to the groups currently selected.
			rowClasses.ValueChanged += () => SetKeys(mdata, rowClasses.Value, rowGroupWiseFeat, rowNumOfFeat, true);
			var selectionColumn = GetFeatureSelectionParams(mdata, false, out colNumOfFeat, out colGroupWiseFeat);
			var colClasses = new SingleChoiceParam("Classes")
			{
				Values = mdata.CategoryRowNames,
				Help = "Select here the category row that is used to define the grouping of the items with known group assignment. Unknown items should have no value in this row."
			};
			colClasses.ValueChanged += () => SetKeys(mdata, colClasses.Value, colGroupWiseFeat, colNumOfFeat, false);
			// The order of these Parameters is the order of the "Items are in" choice values
			// below: index 0 is rows, index 1 is columns.
			var paramRows = new Parameters(new Parameter[] { rowClasses, selectionRow });
			var paramsColumns = new Parameters(new Parameter[] { colClasses,
				new SingleChoiceParam("Sub-classes")
				{
					Values = ArrayUtils.Concat(new[] { "<None>" }, mdata.CategoryRowNames),
					Help = "An additional grouping can be specified here indicating which items should never be separated in cross-validation. These could for instance be technical replicates."
				},
				selectionColumn });
			// The Value of 1 makes "Columns" the preselected orientation. ProcessData reads every
			// parameter below by its display name, so renaming one here without changing
			// ProcessData would make those lookups fail.
			return new Parameters(new Parameter[] {
				new SingleChoiceWithSubParams("Items are in"){
					Values=new[] { "Rows", "Columns"},
					SubParams=new[]{ paramRows, paramsColumns },
					Value = 1,
					ParamNameWidth = 136,
					TotalWidth = 735,
					Help="Items used for classification can either be in rows or in columns. In each case the respective other dimension of the matrix contains the features."},
				new SingleChoiceWithSubParams("Classification algorithm"){
					Values=ClassificationMethods.GetAllNames(),
					SubParams=GetClassificationMethodSubParams(),
					ParamNameWidth=136,
					TotalWidth=735,
					Help="Method used for learning the classification rule from a training set and apply it to make predictions on a test set."},
				new BoolWithSubParams("Cross-validate assigned items", true){
					SubParamsTrue=new Parameters(NumPluginUtils.GetCrossValidationParam()),
					ParamNameWidth=136,
					TotalWidth=731,
					Help="If selected, cross-validation will be performed on items for which the assignment to the groups is known."},
				new BoolParam("Predict unassigned items", true){
					Help="Items of unknown class membership will be assigned to the training groups based on a prediction model obtained from all items for which the group assignment is known."},
				NumPluginUtils.GetNumberOfThreadsParam(8),
				new BoolParam("Determine second contribution", false)
				{
					Help = "",
					Visible = !Utils.BuildType.publicVersion
				},
			});
		}

		/// <summary>
		/// Overwrites mdata in place: values, quality, imputation flags and annotations are all
		/// replaced, so the input layout is not kept afterwards.
		/// </summary>
		public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables,
			ref IDocumentData[] documents, ProcessInfo processInfo) {
			var cvParams = param.GetParamWithSubParams<bool>("Cross-validate assigned items");
			var doCv = cvParams.Value;
			var doPrediction = param.GetParam<bool>("Predict unassigned items").Value;
			var doSecond = param.GetParam<bool>("Determine second contribution").Value;
			// Checked once on the raw settings, then again after unassigned items are counted,
			// because prediction can be switched off later for lack of unassigned items.
			if (!doCv && !doPrediction) {
				processInfo.ErrString = "Select at least one of 'cross-validate' and 'predict'";
				return;
			}
			var hor = param.GetParamWithSubParams<int>("Items are in");
			var rows = hor.Value == 0;
			BaseVector[] data;
			string[][] groups, subGroups;
			// GetData returns one feature vector per item, each item's group labels, and optional
			// sub-group labels, for whichever orientation was chosen; a non-null string means the
			// data could not be read.
			var errString = ClassificationUtils.GetData(mdata, out data, out groups, out subGroups, rows, hor.GetSubParameters());
			if (errString != null) {
				processInfo.ErrString = errString;
				return;
			}
			// Labels pass through FilterMinGroupSize with a threshold of 3 before the
			// assigned/unassigned split, so the split sees the filtered labels, not the raw ones.
			groups = NumPluginUtils.FilterMinGroupSize(groups, 3);
			int[] assignedInds, unassignedInds;
			// An item with an empty label array counts as unassigned; every other item is
			// assigned, whether it has one label or several.
			GetAssignedInds(groups, out assignedInds, out unassignedInds);
			// With prediction off, unassigned items are dropped entirely, so they never appear in
			// the output matrix.
			if (!doPrediction) {
				unassignedInds = new int[0];
			}
			if (unassignedInds.Length == 0) {
				doPrediction = false;
			}
			// Reached with both flags false only when cross-validation was off and no unassigned
			// items remain, hence this message.
			if (!doCv && !doPrediction) {
				processInfo.ErrString = "There are no unassigned items to predict.";
				return;
			}
			// Everything from here on indexes assigned items 0..k-1; assignedInds maps those
			// positions back to original item indices.
			var assignedGroup = ArrayUtils.SubArray(groups, assignedInds);
			var assignedSubGroup = subGroups != null ? ArrayUtils.SubArray(subGroups, assignedInds) : null;
			var test = NumPluginUtils.CheckSubGroups(assignedSubGroup);
			if (test != null) {
				processInfo.ErrString = test;
				return;
			}
			var trainData = ArrayUtils.SubArray(data, assignedInds);
			var testData = ArrayUtils.SubArray(data, unassignedInds);
			// Group names are kept in order of first appearance, so allGroups sets the column
			// order of the output and the class indices used by every model. For example, labels
			// [B],[A],[B] give allGroups {B, A}.
			var allGroups = CreateAllGroups(assignedGroup);
			// y holds, for each assigned item, the integer indices of its labels within allGroups.
			var y = NumPluginUtils.GetIntGroups(allGroups, assignedGroup);
			// Counting distinct labels over all items makes a single shared group an error before
			// any training is attempted.
			if (ArrayUtils.UniqueValues(ArrayUtils.Concat(y)).Length < 2) {
				processInfo.ErrString = "There have to be at least two groups";
				return;
			}
			// Distinct sub-group names across assigned items; GetIntSubGroups turns each item's
			// sub-group into an index into this list, and CheckSubY validates those indices
			// against the class labels.
			var assignedSubSubGroup = assignedSubGroup != null ? ArrayUtils.UniqueValues(ArrayUtils.Concat(assignedSubGroup)) : null;
			var intSubY = assignedSubGroup != null ? NumPluginUtils.GetIntSubGroups(assignedSubSubGroup,assignedSubGroup) : null;
			if (intSubY != null) {
				var sub = NumPluginUtils.CheckSubY(intSubY, assignedSubSubGroup.Length, y);
				if (sub != null) {
					processInfo.ErrString = sub;
					return;
				}
			}
			var trainingParams = param.GetParamWithSubParams<int>("Classification algorithm");
			var method = ClassificationMethods.Get(trainingParams.Value);
			var methodParams = trainingParams.GetSubParameters();
			ClassificationFeatureRankingMethod rankingMethod = null;
			Parameters featureRankingSubParams = null;
			var numberOfFeatures = 0;
			var doGroupWise = false;
			int[] sizesOfTopRankingFeatures = null;
			// Feature selection settings live under the orientation's sub-parameters, so they are
			// read from hor rather than from the top level. Value 1 is "From feature ranking"; 0
			// means no selection and leaves the ranking fields null and zero.
			var selectionParams = hor.GetSubParameters().GetParamWithSubParams<int>("Feature selection");
			if (selectionParams.Value == 1) {
				var rankingMethodParams = selectionParams.GetSubParameters().GetParamWithSubParams<int>("Feature ranking method");
				rankingMethod = ClassificationFeatureRankingMethods.Get(rankingMethodParams.Value);
				featureRankingSubParams = rankingMethodParams.GetSubParameters();
				numberOfFeatures = selectionParams.GetSubParameters().GetParam<int>("Number of features").Value;
				var groupWise = selectionParams.GetSubParameters().GetParamWithSubParams<bool>("Group-wise feature sel.");
				doGroupWise = groupWise.Value;
				// Group-wise feature counts are refused for two groups, matching SetKeys, which
				// switches the option off in the dialog when fewer than three values exist.
				if (allGroups.Length < 3 & doGroupWise) {
					processInfo.ErrString = "Group-wise feature selection only works for three or more groups.";
					return;
				}
				if (allGroups.Length > 2 & doGroupWise) {
					try {
						var dic =
							((DictionaryIntValueParam) groupWise.GetSubParameters().GetParam("Group-wise n. of features")).Value;
						// One feature count per group, in allGroups order. A group name missing
						// from the dictionary throws, and the catch turns that into a parameter
						// error instead of a crash.
						sizesOfTopRankingFeatures = new int[allGroups.Length];
						for (var i = 0; i < allGroups.Length; i++) {
							sizesOfTopRankingFeatures[i] = dic[allGroups[i]];
						}
					} catch (Exception) {
						processInfo.ErrString = "Invalid group-wise feature selection parameter";
						return;
					}
				}
			}
			// Bundles the classifier, optional ranking and selection sizes, so every training call
			// below applies feature selection only to that call's own training items.
			var classWithRanking = new ClassificationWithRanking(method, rankingMethod, numberOfFeatures,
				methodParams, featureRankingSubParams, doGroupWise, sizesOfTopRankingFeatures);
			var ngroups = allGroups.Length;
			// finalIndex, finalData, topLabels, topNLabels and the three second-contribution lists
			// run in parallel: entry k of each describes output row k, and every reordering below
			// must be applied to all of them alike.
			var finalIndex = new List<int>();
			var finalData = new List<double[]>();
			var topLabels = new List<int>();
			var topNLabels = new List<int[]>();
			//second predictions
			var alphaList = new List<double>();
			var corrList = new List<double>();
			var secondPredList = new List<string[]>();
			// DataProvider is limited to assigned items; fold code narrows it further with
			// SubIndices using positions within the assigned set.
			var trainingData = new DataProvider(mdata, rows, assignedInds);
			if (doCv) {
				var cvType = cvParams.GetSubParameters().GetParamWithSubParams<int>("Cross-validation type");
				if (doPrediction) {
					// Cross-validation type 2 is random sampling; it cannot be combined with
					// prediction in one run.
					if (cvType.Value == 2) {
						processInfo.ErrString = "When combining cross-validation and prediction, please do not use random sampling.";
						return;
					}
				}
				// Returns one strength vector per assigned item, indexed like trainData, so entry
				// i belongs to assignedInds[i].
				var cvResult = DoCrossValidation(cvType, classWithRanking, trainData, y, intSubY, ngroups, trainingData,
					processInfo.NumThreads, processInfo);
				finalData.AddRange(cvResult);
				finalIndex.AddRange(assignedInds);
				int[] order;
				// The winner is the class with the largest strength, and "winners" are all classes
				// with a strength above zero. For strengths [0.4, -0.1, 0.2] the winner is 0 and
				// the winners are {0, 2}.
				foreach (var model in cvResult) {
					topLabels.Add(ArrayUtils.MaxInd(model));
					var winners = new List<int>();
					for (var j = 0; j < model.Length; j++) {
						if (model[j] > 0) {
							winners.Add(j);
						}
					}
					topNLabels.Add(winners.ToArray());
				}
				// Runs before the reordering below, so alphaList and friends are filled in
				// assigned-item order and then reordered together with the other lists.
				if (doSecond) {
					var group = CalcGroupMeans(trainData, y, ngroups);
					for (var i = 0; i < cvResult.Length; i++) {
						var model = cvResult[i];
						var mainInd = ArrayUtils.MaxInd(model);
						// Every class except the winner is a candidate second group; with n groups
						// that gives n-1 candidates, which needs at least two groups.
						var secondInds = ArrayUtils.Remove(ArrayUtils.ConsecutiveInts(model.Length), mainInd);
						var alphaAll = new double[secondInds.Length];
						var corrAll = new double[secondInds.Length];
						for (var j = 0; j < secondInds.Length; j++) {
							var index = secondInds[j];
							// Index i of cvResult matches trainData[i], so each item is fitted
							// against group means computed from all assigned items, including
							// itself.
							Fit(trainData[i], group[mainInd], group[index], out alphaAll[j], out corrAll[j]);
						}
						var bestInd = ArrayUtils.MaxInd(corrAll);
						var bestAlpha = alphaAll[bestInd];
						// The mixing weight is clamped to [0,1] after choosing the candidate, so
						// the reported correlation belongs to the unclamped fit.
						bestAlpha = Math.Max(Math.Min(bestAlpha, 1), 0);
						var bestCorr = corrAll[bestInd];
						var selectedInd = secondInds[bestInd];
						alphaList.Add(bestAlpha);
						corrList.Add(bestCorr);
						secondPredList.Add(new[] {allGroups[selectedInd]});
					}
				}
				// Rows are grouped by each item's first true label in allGroups order, then
				// clustered within each group. Only cross-validated rows are reordered; predicted
				// rows are appended later in their original order.
				order = GetOrder(assignedGroup, allGroups, finalData);
				finalIndex = ArrayUtils.SubList(finalIndex, order);
				finalData = ArrayUtils.SubList(finalData, order);
				topLabels = ArrayUtils.SubList(topLabels, order);
				topNLabels = ArrayUtils.SubList(topNLabels, order);
				if (doSecond) {
					alphaList = ArrayUtils.SubList(alphaList, order);
					corrList = ArrayUtils.SubList(corrList, order);
					secondPredList = ArrayUtils.SubList(secondPredList, order);
				}
				// Built here, while topLabels still holds only cross-validated rows, so its length
				// matches the reordered true labels passed alongside.
				supplTables = new IMatrixData[1];
				supplTables[0] = ComputeConfusionMatrix(mdata, topLabels, ArrayUtils.SubArray(y, order), ngroups,
					allGroups);
			}
			// Predicted rows are appended after all cross-validated rows, so they follow the
			// clustered block in the output.
			if (doPrediction) {
				// One model is trained on all assigned items with the same settings, and each
				// unassigned item then gets a strength vector from it.
				var preds = DoPrediction(classWithRanking, trainData, y, testData, ngroups, trainingData,
					processInfo.NumThreads, processInfo);
				finalData.AddRange(preds);
				finalIndex.AddRange(unassignedInds);
				foreach (var model in preds) {
					topLabels.Add(ArrayUtils.MaxInd(model));
					var winners = new List<int>();
					for (var j = 0; j < model.Length; j++) {
						if (model[j] > 0) {
							winners.Add(j);
						}
					}
					topNLabels.Add(winners.ToArray());
				}
				// Same second-contribution fit as for cross-validation, but on the unassigned
				// items' own vectors against means of the assigned groups.
				if (doSecond) {
					var group = CalcGroupMeans(trainData, y, ngroups);
					for (var i = 0; i < preds.Length; i++) {
						var model = preds[i];
						var mainInd = ArrayUtils.MaxInd(model);
						var secondInds = ArrayUtils.Remove(ArrayUtils.ConsecutiveInts(model.Length), mainInd);
						var alphaAll = new double[secondInds.Length];
						var corrAll = new double[secondInds.Length];
						for (var j = 0; j < secondInds.Length; j++) {
							var index = secondInds[j];
							Fit(testData[i], group[mainInd], group[index], out alphaAll[j], out corrAll[j]);
						}
						var bestInd = ArrayUtils.MaxInd(corrAll);
						var bestAlpha = alphaAll[bestInd];
						bestAlpha = Math.Max(Math.Min(bestAlpha, 1), 0);
						var bestCorr = corrAll[bestInd];
						var selectedInd = secondInds[bestInd];
						alphaList.Add(bestAlpha);
						corrList.Add(bestCorr);
						secondPredList.Add(new[] {allGroups[selectedInd]});
					}
				}
			}
			// Items already lie in rows here, so existing column annotations are cut down to the
			// output rows via finalIndex, and annotation rows are dropped because the columns are
			// now groups.
			if (rows) {
				mdata.Name = "Cross-validation";
				mdata.ColumnNames = new List<string>(allGroups);
				var matrix = ToMatrix(finalData);
				mdata.Values.Set(matrix);
				mdata.Quality.Set(new double[matrix.GetLength(0), matrix.GetLength(1)]);
				mdata.IsImputed.Set(new bool[matrix.GetLength(0), matrix.GetLength(1)]);
				// ExtractSubArrays picks entries at finalIndex from each annotation column, so
				// annotations follow their items through both the reordering and the removal of
				// unassigned items.
				mdata.SetAnnotationColumns(mdata.StringColumnNames, ExtractSubArrays(mdata.StringColumns, finalIndex),
					mdata.CategoryColumnNames, ExtractSubArrays(PerseusPluginUtils.GetCategoryColumns(mdata), finalIndex),
					mdata.NumericColumnNames, ExtractSubArrays(mdata.NumericColumns, finalIndex),
					mdata.MultiNumericColumnNames, ExtractSubArrays(mdata.MultiNumericColumns, finalIndex));
				mdata.ClearAnnotationRows();
			} else {
				// Items were columns, so their names are captured before ColumnNames is replaced
				// and become the "Sample" string column of the transposed result.
				var newNumerics = new List<string[]>(new[] {ArrayUtils.SubArray(mdata.ColumnNames.ToArray(), finalIndex)});
				mdata.Name = "Cross-validation";
				mdata.ColumnNames = new List<string>(allGroups);
				var matrix = ToMatrix(finalData);
				mdata.Values.Set(matrix);
				mdata.Quality.Set(new double[matrix.GetLength(0), matrix.GetLength(1)]);
				mdata.IsImputed.Set(new bool[matrix.GetLength(0), matrix.GetLength(1)]);
				// Category and numeric rows describe the former columns, so they become category
				// and numeric columns of the new item rows; multi-numeric annotations are not
				// carried over.
				mdata.SetAnnotationColumns(new List<string>(new[] {"Sample"}), newNumerics, mdata.CategoryRowNames,
					ExtractSubArrays(PerseusPluginUtils.GetCategoryRows(mdata), finalIndex), mdata.NumericRowNames,
					ExtractSubArrays(mdata.NumericRows, finalIndex), new List<string>(), new List<double[][]>());
				mdata.ClearAnnotationRows();
			}
			// Category columns need string arrays, so class indices are mapped back to names; the
			// "Winners" set is sorted alphabetically, while "Winner" holds exactly one name.
			var predictedGroups = new string[topLabels.Count][];
			var predictedGroupsAll = new string[topLabels.Count][];
			for (var i = 0; i < predictedGroups.Length; i++) {
				predictedGroups[i] = new[] {allGroups[topLabels[i]]};
				predictedGroupsAll[i] = ArrayUtils.SubArray(allGroups, topNLabels[i]);
				Array.Sort(predictedGroupsAll[i]);
			}
			// topLabels follows the row order built above, so these columns line up with the
			// matrix rows.
			mdata.AddCategoryColumn("Winner", "", predictedGroups);
			mdata.AddCategoryColumn("Winners", "", predictedGroupsAll);
			// Only when the second contribution was requested are the three lists filled, and they
			// have one entry per output row.
			if (doSecond) {
				mdata.AddNumericColumn("Alpha", "", alphaList.ToArray());
				mdata.AddNumericColumn("Corr", "", corrList.ToArray());
				mdata.AddCategoryColumn("Second", "", secondPredList.ToArray());
			}
		}

		/// <summary>
		/// Models the test vector as a point on the line between two group means and reports how
		/// well that mix correlates with it.
		/// </summary>
		private static void Fit(BaseVector testVec, BaseVector gmean1, BaseVector gmean2, out double alpha, out double corr) {
			// alpha is the projection of (test - mean1) onto (mean2 - mean1), divided by
			// SumSquaredDiffs of the two means. For example, with means (0,0) and (2,0), test
			// (1,1), and a divisor of 4, alpha is 2/4 = 0.5; values outside [0,1] mean the point
			// projects beyond one of the means.
			alpha = testVec.Minus(gmean1).Dot(gmean2.Minus(gmean1)) / gmean2.SumSquaredDiffs(gmean1);
			// With alpha 0 this is mean1 and with alpha 1 it is mean2; the correlation below is
			// Pearson-style via ArrayUtils.Correlation on the unpacked values.
			var estimatedVec = gmean1.Mult(1 - alpha).Plus(gmean2.Mult(alpha));
			corr = ArrayUtils.Correlation(estimatedVec.Unpack(), testVec.Unpack());
		}

		/// <summary>
		/// Index g of the result is the mean vector of all items whose label list contains class g.
		/// </summary>
		private static BaseVector[] CalcGroupMeans(BaseVector[] trainData, int[][] y, int ngroups) {
			var result = new BaseVector[ngroups];
			for (var i = 0; i < ngroups; i++) {
				result[i] = CalcGroupMean(i, trainData, y);
			}
			return result;
		}

		/// <summary>
		/// Items with several labels count toward every group they carry.
		/// </summary>
		private static BaseVector CalcGroupMean(int g, BaseVector[] trainData, int[][] y) {
			var inds = GetGroupInds(y, g);
			return CalcMean(ArrayUtils.SubArray(trainData, inds));
		}

		/// <summary>
		/// Plain per-position average of the given vectors; it reads b[0] for the length, so it
		/// needs at least one vector.
		/// </summary>
		private static BaseVector CalcMean(BaseVector[] b) {
			var values = new double[b[0].Length];
			for (var i = 0; i < values.Length; i++) {
				double sum = 0;
				foreach (var t in b) {
					sum += t[i];
				}
				values[i] = sum / b.Length;
			}
			return new DoubleArrayVector(values);
		}

		/// <summary>
		/// Returns positions i whose label list contains ind, in ascending order.
		/// </summary>
		private static int[] GetGroupInds(int[][] y, int ind) {
			var list = new List<int>();
			for (var i = 0; i < y.Length; i++) {
				if (Contains(y[i], ind)) {
					list.Add(i);
				}
			}
			return list.ToArray();
		}

		private static bool Contains(int[] ints, int ind) {
			foreach (var i in ints) {
				if (i == ind) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Flattens all label lists and keeps each name once, at its first position.
		/// </summary>
		private static string[] CreateAllGroups(IList<string[]> trainGroups) {
			return ArrayUtils.UniqueValuesPreserveOrder(ArrayUtils.Concat(trainGroups));
		}

		//Orders both samples and groups.
		private static int[] GetOrder(IList<string[]> trainGroups, string[] allGroups, IList<double[]> allMatrix) {
			// One bucket per group; each item goes into the bucket of its first label only, so
			// multi-labelled items appear once.
			var assignment = new List<int>[allGroups.Length];
			for (var i = 0; i < allGroups.Length; i++) {
				assignment[i] = new List<int>();
			}
			for (var i = 0; i < trainGroups.Count; i++) {
				var ind = Array.IndexOf(allGroups, trainGroups[i][0]);
				assignment[ind].Add(i);
			}
			var result = new int[allGroups.Length][];
			for (var i = 0; i < assignment.Length; i++) {
				var order = GetOrder(ArrayUtils.SubArray(allMatrix, assignment[i]));
				result[i] = ArrayUtils.SubArray(assignment[i], order);
			}
			return Concat(result);
		}

		/// <summary>
		/// Copies the jagged rows into a rectangular array, taking the width from the first row,
		/// then orders rows by hierarchical clustering. An empty input returns an empty order
		/// without clustering.
		/// </summary>
		public static int[] GetOrder(double[][] m) {
			if (m.Length == 0) {
				return new int[0];
			}
			var matrix = new double[m.Length, m[0].Length];
			for (var i = 0; i < m.Length; i++) {
				for (var j = 0; j < m[0].Length; j++) {
					matrix[i, j] = m[i][j];
				}
			}
			return GetOrder(new DoubleMatrixIndexer(matrix));
		}

		/// <summary>
		/// Average-linkage clustering of rows by Euclidean distance; the leaf order of the
		/// resulting tree is returned, which places similar rows next to each other.
		/// </summary>
		private static int[] GetOrder(MatrixIndexer m) {
			var tree = HierarchicalClustering.TreeCluster(m, MatrixAccess.Rows, new EuclideanDistance(),
				HierarchicalClusterLinkage.Average, false, false, 1, (i => { }));
			int[] sizes, starts, ends, positions, order;
			HierarchicalClustering.CalcTree(tree, out sizes, out starts, out ends, out positions, out order);
			return order;
		}

		/// <summary>
		/// Concatenates the lists in order; the total length is counted first so the result array
		/// is allocated once.
		/// </summary>
		private static T[] Concat<T>(IList<IList<T>> x) {
			var length = 0;
			foreach (var t in x) {
				length += t.Count;
			}
			var result = new T[length];
			var index = 0;
			foreach (var i in x.SelectMany(t => t)) {
				result[index++] = i;
			}
			return result;
		}

		/// <summary>
		/// Applies the same index selection to each array, so all annotation columns are cut and
		/// reordered identically.
		/// </summary>
		private static List<T[]> ExtractSubArrays<T>(IEnumerable<T[]> x, IList<int> inds) {
			var result = new List<T[]>();
			foreach (var t in x) {
				result.Add(ArrayUtils.SubArray(t, inds));
			}
			return result;
		}

		/// <summary>
		/// Width comes from the first row, so every row must have that length and the list must not
		/// be empty.
		/// </summary>
		private static double[,] ToMatrix(IList<double[]> allMatrix) {
			var matrix = new double[allMatrix.Count, allMatrix[0].Length];
			for (var i = 0; i < allMatrix.Count; i++) {
				for (var j = 0; j < allMatrix[0].Length; j++) {
					matrix[i, j] = allMatrix[i][j];
				}
			}
			return matrix;
		}

		/// <summary>
		/// Sub-groups are the units moved between training and test sets, so items sharing a
		/// sub-group are never split. Each variant returns one strength vector per assigned item.
		/// </summary>
		private static double[][] DoCrossValidation(ParameterWithSubParams<int> cvParams,
			ClassificationWithRanking cwr, IList<BaseVector> trainData, IList<int[]> y, IList<int> subY, int ngroups, DataProvider data,
			int nthreads, ProcessInfo processInfo) {
			var param = cvParams.GetSubParameters();
			// Turns sub-group indices into lists of item indices; the exact grouping when subY is
			// null is up to TransformSubGroups.
			var groups = NumPluginUtils.TransformSubGroups(subY, y.Count);
			switch (cvParams.Value) {
				case 0:
					return LeaveOneOutCrossValidation(cwr, trainData, y, groups, ngroups, data, nthreads, processInfo);
				case 1: {
						var n = param.GetParam<int>("n").Value;
						return NfoldCrossValidation(cwr, trainData, y, groups, ngroups, n, data, nthreads, processInfo);
					}
				case 2: {
						var testSetPercentage = param.GetParam<int>("Test set percentage").Value;
						var numberOfRepeats = param.GetParam<int>("Number of repeats").Value;
						return RandomSamplingCrossValidation(cwr, trainData, y, groups, ngroups, testSetPercentage, numberOfRepeats, data, nthreads, processInfo);
					}
			}
			// Reached only for a cross-validation type other than 0, 1 or 2.
			throw new Exception("Never get here.");
		}

		/// <summary>
		/// Each repeat trains on some sub-groups and votes on the rest; afterwards each item's vote
		/// counts become shares minus 1/ngroups, so positive values mean above-chance preference.
		/// </summary>
		private static double[][] RandomSamplingCrossValidation(ClassificationWithRanking cwr,
			IList<BaseVector> x, IList<int[]> y, IList<int[]> subGroups, int ngroups, int testSetPercentage, int numberOfRepeats, DataProvider data, int nthreads,
			ProcessInfo processInfo) {
			var result = new ThreadSafeArray<double>[x.Count];
			for (var i = 0; i < result.Length; i++) {
				result[i] = new ThreadSafeArray<double>(ngroups);
			}
			int[][] trainingSets, testSets;
			var numberOfGroups = subGroups.Count;
			// The test set size is in sub-groups, not items, and is at least one. For example, 25
			// sub-groups at 20% gives 5, and 3 sub-groups at 10% rounds 0.3 to 0, which is raised
			// to 1.
			var testSetGroupSize = Math.Max((int)Math.Round(numberOfGroups*testSetPercentage/100.0), 1);
			NumPluginUtils.GetRandomSamplingSubsets(testSetGroupSize, numberOfGroups, out trainingSets, out testSets, numberOfRepeats, y, ngroups);
			// One task per repeat; all tasks write into the shared result arrays, which is why
			// CalcRandomSampling locks each item's array.
			var distributor = new ThreadDistributor(nthreads, trainingSets.Length, (i => CalcRandomSampling(i, cwr, x, y, subGroups, ngroups, trainingSets, testSets, data, result)));
			processInfo.threadDistributors.Add(distributor);
			distributor.Start();
			// Runs after distributor.Start, relying on it to finish all repeats before the vote
			// arrays are read.
			var d = new double[result.Length][];
			for (var i = 0; i < d.Length; i++) {
				var predictions = result[i].ToArray;
				var sum = ArrayUtils.Sum(predictions);
				for (var j = 0; j < predictions.Length; j++) {
					// For example, with 3 groups and votes [3,1,0], the sum is 4 and the shares
					// become [0.75-0.333, 0.25-0.333, 0-0.333], about [0.417, -0.083, -0.333].
					predictions[j] = (predictions[j] / sum) - (1f / ngroups);
				}
				d[i] = predictions;
			}
			return d; //return everything as preference increase above the reference of 1/n
		}

		private static void CalcRandomSampling(int i, ClassificationWithRanking cwr, IList<BaseVector> x, IList<int[]> y, IList<int[]> subGroups, int ngroups, IList<int[]> trainingSets, IList<int[]> testSets, DataProvider data, IList<ThreadSafeArray<double>> result) {
			// Repeat i's test and training sets hold sub-group indices; concatenating the selected
			// sub-groups yields item indices.
			var testSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, testSets[i]));
			var trainingSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, trainingSets[i]));
			var model = cwr.Train(ArrayUtils.SubArray(x, trainingSet), ArrayUtils.SubArray(y, trainingSet),
				ngroups, data.SubIndices(trainingSet), 1);
			foreach (var t in testSet) {
				// Each repeat adds one vote for the predicted class of every item in its test set.
				// Items drawn into several test sets collect several votes. The read and the write of
				// the count are locked together, so repeats on other threads lose no vote.
				lock (result[t]) {
					result[t][model.PredictClass(x[t])]++;
				}
			}
		}

		/// <summary>
		/// Draws fold assignments of sub-groups until every fold's training part passes
		/// IsValidNfoldSampling. After 1001 attempts it continues with the last draw regardless.
		/// </summary>
		private static double[][] NfoldCrossValidation(ClassificationWithRanking cwr,
			IList<BaseVector> x, IList<int[]> y, IList<int[]> subGroups, int ngroups, int n, DataProvider data, int nthreads,
			ProcessInfo processInfo) {
			int[][] nfoldSubGroups;
			var result = new double[x.Count][];
			var i = 0;
			while (true) {
				nfoldSubGroups = NumPluginUtils.GetNfoldSubGroups(subGroups.Count, n);
				if (IsValidNfoldSampling(nfoldSubGroups, subGroups, y)) {
					break;
				}
				i++;
				if (i > 1000) {
					break;
				}
			}
			// One task per fold, and each fold's model gets its own thread count from
			// GetSubThreads, so spare threads go into training rather than idling.
			var subThreads = nfoldSubGroups.Length;
			var numThreadsPerModel = GetSubThreads(subThreads, nthreads);
			// Folds write to disjoint item slots of result, so no locking is needed, and the
			// responder is null.
			var distributor = new ThreadDistributor(nthreads, subThreads,
				(jj => CalcNfold(jj, subGroups, nfoldSubGroups, cwr, x, y, ngroups, data, result, numThreadsPerModel[jj], null)));
			processInfo.threadDistributors.Add(distributor);
			distributor.Start();
			return result;
		}

		/// <summary>
		/// For each fold, collects the labels of the items left for training. The check passes only
		/// if the j-th unique label equals j for every j, i.e. labels start at 0 and, in that
		/// order, have no gap.
		/// </summary>
		private static bool IsValidNfoldSampling(IList<int[]> nfoldSubGroups, IList<int[]> subGroups, IList<int[]> y) {
			for (var i = 0; i < nfoldSubGroups.Count; i++) {
				var trainingSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(nfoldSubGroups, i))));
				var yy = ArrayUtils.SubArray(y, trainingSet);
				var unique = ArrayUtils.UniqueValues(ArrayUtils.Concat(yy));
				for (var j = 0; j < unique.Length; j++) {
					if (unique[j] != j) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Splits nthreads over ntasks. With no more threads than tasks each task gets 1; otherwise
		/// each gets the quotient and the first remainder tasks one more. For example, 10 threads
		/// over 3 tasks gives [4,3,3], and 2 threads over 5 tasks gives all 1.
		/// </summary>
		private static int[] GetSubThreads(int ntasks, int nthreads) {
			var result = new int[ntasks];
			if (nthreads <= ntasks) {
				for (var j = 0; j < result.Length; j++) {
					result[j] = 1;
				}
				return result;
			}
			var n = nthreads / ntasks;
			for (var j = 0; j < result.Length; j++) {
				result[j] = n;
			}
			for (var j = 0; j < nthreads % ntasks; j++) {
				result[j]++;
			}
			return result;
		}

		/// <summary>
		/// Fold i is the test set and all other folds together form the training set; both are
		/// expanded from sub-groups to item indices.
		/// </summary>
		private static void CalcNfold(int i, IList<int[]> subGroups, IList<int[]> nfoldSubGroups, ClassificationWithRanking cwr, IList<BaseVector> x, IList<int[]> y, int ngroups, DataProvider data, IList<double[]> result, int nthreads, Responder responder) {
			var testSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, nfoldSubGroups[i]));
			var trainingSet = ArrayUtils.Concat(ArrayUtils.SubArray(subGroups, ArrayUtils.Concat(ArrayUtils.RemoveAtIndex(nfoldSubGroups, i))));
			var model = cwr.Train(ArrayUtils.SubArray(x, trainingSet), ArrayUtils.SubArray(y, trainingSet),
				ngroups, data.SubIndices(trainingSet), nthreads, responder);
			// Each item falls in exactly one fold, so its slot is written once across all tasks.
			foreach (var t in testSet) {
				result[t] = model.PredictStrength(x[t]);
			}
		}

		/// <summary>
		/// Leaves out one sub-group at a time, with one task per sub-group; each task fills only
		/// its own items' slots.
		/// </summary>
		private static double[][] LeaveOneOutCrossValidation(ClassificationWithRanking cwr, IList<BaseVector> x,
			IList<int[]> y, IList<int[]> subGroups, int ngroups, DataProvider data, int nthreads, ProcessInfo processInfo) {
			var result = new double[x.Count][];
			var distributor = new ThreadDistributor(nthreads, subGroups.Count, (i => CalcLeaveOneOut(i, subGroups, x, y, ngroups, result, cwr, data)));
			processInfo.threadDistributors.Add(distributor);
			distributor.Start();
			return result;
		}

		/// <summary>
		/// Trains on every other sub-group with a single thread, since parallelism here comes from
		/// running many sub-groups at once.
		/// </summary>
		private static void CalcLeaveOneOut(int i, IList<int[]> subGroups, IList<BaseVector> x, IList<int[]> y, int ngroups, IList<double[]> result, ClassificationWithRanking cwr, DataProvider data) {
			var testSubSet = subGroups[i];
			var trainSubSet = ArrayUtils.RemoveAtIndex(subGroups, i);
			var trainSet = ArrayUtils.Concat(trainSubSet);
			var model = cwr.Train(ArrayUtils.SubArray(x, trainSet), ArrayUtils.SubArray(y, trainSet), ngroups, data.SubIndices(trainSet), 1);
			foreach (var t in testSubSet) {
				result[t] = model.PredictStrength(x[t]);
			}
		}

		/// <summary>
		/// Training happens once on the calling thread before prediction is spread over threads;
		/// the model is shared read-only by all prediction tasks.
		/// </summary>
		private static double[][] DoPrediction(ClassificationWithRanking cwr, BaseVector[] trainData,
			int[][] y, IList<BaseVector> testData, int ngroups, IGroupDataProvider data, int nthreads, ProcessInfo processInfo) {
			var model = cwr.Train(trainData, y, ngroups, data, 1);
			var result = new double[testData.Count][];
			var distributor = new ThreadDistributor(nthreads, result.Length, i => { result[i] = model.PredictStrength(testData[i]); });
			processInfo.threadDistributors.Add(distributor);
			distributor.Start();
			return result;
		}

		/// <summary>
		/// Splits item positions by whether any label is present; both outputs keep ascending
		/// order.
		/// </summary>
		private static void GetAssignedInds(IList<string[]> groups, out int[] assignedInds, out int[] unassignedInds) {
			var assignedList = new List<int>();
			var unassignedList = new List<int>();
			for (var i = 0; i < groups.Count; i++) {
				//do not distinguish between single and multi valued RG
				if (groups[i].Length != 0) {
					assignedList.Add(i);
				} else {
					unassignedList.Add(i);
				}
			}
			assignedInds = assignedList.ToArray();
			unassignedInds = unassignedList.ToArray();
		}

		/// <summary>
		/// Builds a square table with one row per true group and one column per predicted group, in
		/// groupNames order; the true group names go into a string column, and each cell counts
		/// items.
		/// </summary>
		internal IMatrixData ComputeConfusionMatrix(IMatrixData result, List<int> predictedGroup, int[][] y,
			int ngroups, string[] groupNames) {
			var mdata = (IMatrixData) result.CreateNewInstance();
			mdata.ColumnNames = new List<string>();
			mdata.ColumnDescriptions = new List<string>();
			var trueValue = new string[ngroups];
			for (var i = 0; i < groupNames.Length; i++) {
				var name = groupNames[i];
				mdata.ColumnNames.Add("Predicted: " + name);
				mdata.ColumnDescriptions.Add("Predicted: " + name);
				trueValue[i] = "True: " + name;
			}
			mdata.AddStringColumn("True group", "True group", trueValue);
			// Only each item's first true label is counted, so multi-labelled items add one entry.
			// For example, an item truly in group 0 but predicted as group 2 increments cell
			// [0,2].
			var confusionMatrix = new int[ngroups, ngroups];
			for (var i = 0; i < predictedGroup.Count; i++) {
				confusionMatrix[y[i][0], predictedGroup[i]]++;
			}
			mdata.Values.Init(ngroups, ngroups);
			for (var i = 0; i < ngroups; i++) {
				for (var j = 0; j < ngroups; j++) {
					mdata.Values.Set(i, j, confusionMatrix[i, j]);
				}
			}
			return mdata;
		}

		/// <summary>
		/// Called from the ValueChanged handlers set up in GetParameters, for either orientation;
		/// the parameter names say "row" but the same code serves columns.
		/// </summary>
		private static void SetKeys(IMatrixData mdata, int index, BoolWithSubParams rowGroupWiseFeat,
			DictionaryIntValueParam rowNumOfFeat, bool rows) {
			var values = GetCatValues(mdata, index, rows);
			if (values.Length < 3) {
				rowGroupWiseFeat.Value = false;
				rowGroupWiseFeat.UpdateControlFromValue();
			}
			rowNumOfFeat.Keys = values;
		}
		/// <summary>
		/// A negative index means no category was selected and gives no keys; rows selects category
		/// columns, otherwise category rows.
		/// </summary>
		private static string[] GetCatValues(IMatrixData mdata, int index, bool rows) {
			return index < 0 ? new string[0] : (rows ? mdata.GetCategoryColumnValuesAt(index) : mdata.GetCategoryRowValuesAt(index));
		}

		/// <summary>
		/// Takes every classifier's settings and sets uniform label and total widths so they fit
		/// the dialog panel.
		/// </summary>
		private static Parameters[] GetClassificationMethodSubParams() {
			var result = ClassificationMethods.GetAllSubParameters();
			foreach (var p in result) {
				p.SetSizes(136, 584);
			}
			return result;
		}

		/// <summary>
		/// Returns the feature selection choice and also hands back the group-wise switch and
		/// dictionary, so the caller can re-key them when the class selection changes.
		/// </summary>
		private static SingleChoiceWithSubParams GetFeatureSelectionParams(IMatrixData mdata, bool rows, out DictionaryIntValueParam numOfFeat, out BoolWithSubParams groupWiseFeat) {
			var numOfFeatureSubParam = new DictionaryIntValueParam("Group-wise n. of features", new Dictionary<string, int>(), new string[0])
			{
				DefaultValue = 100,
				Help = "Specify here different numbers of features to be selected for each group."
			};
			numOfFeat = numOfFeatureSubParam;
			var groupWiseFeatSubParam = new BoolWithSubParams("Group-wise feature sel.")
			{
				SubParamsTrue = new Parameters(numOfFeatureSubParam),
				ParamNameWidth = 136,
				TotalWidth = 433,
				Help = "Here one can specify if the feature selection should be done separately for each of the n groups. Different sizes of top ranking selections can be specified for individual groups."
			};
			groupWiseFeat = groupWiseFeatSubParam;
			// Choice index 0, "None", has an empty sub-parameter set; index 1 holds the ranking
			// method, the overall feature count and the group-wise option, matching the Value == 1
			// check in ProcessData.
			return new SingleChoiceWithSubParams("Feature selection")
			{
				ParamNameWidth = 136,
				TotalWidth = 584,
				Values = new[] {"None", "From feature ranking"},
				Help = "Specify here if a feature selection method should be applied prior to classification. The feature selection algorithm will be applied in cross-validation only to the training set in the respective cross-validation sampling.",
				SubParams = new[]{
				new Parameters(),
				new Parameters(new Parameter[]{
						new SingleChoiceWithSubParams("Feature ranking method"){
						Values=ClassificationFeatureRankingMethods.GetAllNames(),
						SubParams=ClassificationFeatureRankingMethods.GetAllSubParameters(new DataProvider(mdata, rows)),
						ParamNameWidth=136,
						TotalWidth=433,
						Help="The method used for selecting features prior to training the classifier."},
						new IntParam("Number of features", 100)
						{
							Help="Number of best features taken from the feature ranking."
						},
						groupWiseFeatSubParam
					})}
			};
		}
	}
}
