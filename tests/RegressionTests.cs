/*
 * Tests RegressionFeatureSelection and RegressionParameterOptimization on five sine features of
 * forty items, where the output is 2·f1 + f2. Data lays the items out in columns, with Response,
 * Batch and Pair as annotation rows, or in rows, with Response and Batch as annotation columns, so
 * a theory can cover both layouts. Feature-selection tests read the first supplementary table and
 * the Ranks annotation. Parameter-optimization tests read the matrix, which the result replaces.
 * One shared theory checks that both activities reject the same bad inputs with the same messages.
 */
using System;
using System.Linq;
using BaseLibS.Param;
using PerseusApi.Matrix;
using Xunit;
using static PluginLearning.Tests.Host;

namespace PluginLearning.Tests {
	public class RegressionTests {
		// Five features of forty items; the output is 2·f1 + f2, unknown for items 3 and 8.
		private static double[,] Values() {
			// Row i uses frequency (i + 1)·1.3 and phase i, so the five features differ. For
			// example, feature 0 of item 0 is sin 0 = 0.
			return Matrix(5, 40, (i, j) => Math.Sin(j * (i + 1) * 1.3 + i));
		}

		private static double[] Output(double[,] x) {
			return Enumerable.Range(0, 40).Select(j => j == 3 || j == 8 ? double.NaN : 2 * x[1, j] + x[2, j]).ToArray();
		}

		/// <summary>
		/// Even items are "b1" and odd items are "b2".
		/// </summary>
		private static readonly string[] batches = Enumerable.Range(0, 40).Select(j => j % 2 == 0 ? "b1" : "b2").ToArray();

		private static MatrixData Data(double[,] x, bool rows = false) {
			MatrixData mdata = rows ? Rows(x) : Columns(x);
			if (rows) {
				mdata.AddNumericColumn("Response", "", Output(x));
				mdata.AddCategoryColumn("Batch", "", Labels(batches));
			} else {
				mdata.AddNumericRow("Response", "", Output(x));
				mdata.AddCategoryRow("Batch", "", Labels(batches));
				// Integer division pairs items 2k and 2k + 1 under "p" + k; for example, items 4
				// and 5 share "p2".
				mdata.AddCategoryRow("Pair", "", Labels(Enumerable.Range(0, 40).Select(j => "p" + j / 2).ToArray()));
			}
			return mdata;
		}

		private static double[] Ranks(IMatrixData mdata, bool rows) {
			// There is one rank per feature. When items are in rows the features are columns, so
			// the ranks sit in a numeric row; otherwise they sit in a numeric column.
			return rows ? mdata.NumericRows[mdata.NumericRowNames.IndexOf("Ranks")] : mdata.NumericColumns[mdata.NumericColumnNames.IndexOf("Ranks")];
		}

		/// <summary>
		/// With items in rows the layout has no Pair column, which this test does not need.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FeatureOptimizationCorrelatesEachFeatureSetSize(bool rows) {
			MatrixData mdata = Data(Values(), rows);
			Assert.Null(Run(new RegressionFeatureSelection(), mdata, out IMatrixData[] suppl, rows ? "Items are in=Rows" : "Items are in=Columns",
				"Output=Response", "Regularization=0.01"));
			IMatrixData sizes = suppl[0];
			Assert.Equal(new[] {"Log10 size", "Correlation"}, sizes.ColumnNames);
			// Five features shrink by 1.414 to 4, 3, 2 and 1.
			Assert.Equal(new[] {5, 4, 3, 2, 1}.Select(n => Math.Log10(n)), MainColumn(sizes, 0));
			// Index 3 is the two-feature set, f1 and f2, which define the output exactly. Index 4
			// keeps one feature and so cannot reach that correlation.
			Assert.True(MainColumn(sizes, 1)[3] > 0.99);
			Assert.True(MainColumn(sizes, 1)[4] < MainColumn(sizes, 1)[3]);
			double[] ranks = Ranks(mdata, rows);
			Assert.Equal(5, ranks.Length);
			// A rank of 0 marks the top feature: f1, with weight 2, ranks above f2, with weight 1.
			Assert.Equal(0, ranks[1]);
			Assert.Equal(1, ranks[2]);
		}

		[Theory]
		[InlineData("Cross-validation type=Leave one out")]
		[InlineData("Cross-validation type=n-fold", "n=5")]
		[InlineData("Cross-validation type=Random sampling", "Number of repeats=20")]
		[InlineData("Sub-classes=Pair")]
		public void FeatureOptimizationPredictsEveryKnownItemInEachCrossValidation(params string[] settings) {
			Assert.Null(Run(new RegressionFeatureSelection(), Data(Values()), out IMatrixData[] suppl,
				settings.Concat(new[] {"Output=Response", "Regularization=0.01"}).ToArray()));
			// Column 1 of the sizes table holds the correlations. The best size must correlate
			// above 0.9 under every cross-validation scheme, including splits by Pair.
			Assert.True(MainColumn(suppl[0], 1).Max() > 0.9);
		}

		[Fact]
		public void BlocksCentreEachFeatureBeforeTheRanking() {
			// Feature 0 is the output under a large batch offset.
			double[,] x = Values();
			// The offset is 100 on odd items only, which means on batch b2. Centring each feature
			// within its batch removes the offset and leaves feature 0 following the output.
			double[,] values = Matrix(5, 40, (i, j) => i == 0 ? 2 * x[1, j] + x[2, j] + (j % 2) * 100 : x[i, j]);
			MatrixData plain = Data(values);
			Assert.Null(Run(new RegressionFeatureSelection(), plain, out _, "Output=Response"));
			// Without blocks, the offset hides feature 0 and f1 still ranks first.
			Assert.Equal(0, Ranks(plain, false)[1]);
			MatrixData blocks = Data(values);
			Assert.Null(Run(new RegressionFeatureSelection(), blocks, out _, "Output=Response", "Blocks=Batch"));
			// With Blocks=Batch, feature 0 ranks first.
			Assert.Equal(0, Ranks(blocks, false)[0]);
		}

		[Theory]
		[InlineData("Please specify a numeric row with the output values", "no output")]
		[InlineData("Please specify a numeric column with the output values", "no output", "Items are in=Rows")]
		[InlineData("The data contains invalid or missing values.", "NaN", "Output=Response")]
		[InlineData("Every item has to be in exactly one sub-class.", "unpaired", "Output=Response", "Sub-classes=Pair")]
		public void BothRegressionsRefuseWhatTheyCannotFit(string message, params string[] settings) {
			foreach (IMatrixProcessing activity in new IMatrixProcessing[] {new RegressionFeatureSelection(), new RegressionParameterOptimization()}) {
				double[,] values = Values();
				// Item 7 has a known output, so the NaN case must be rejected rather than skipped
				// like items 3 and 8.
				values[2, 7] = settings[0] == "NaN" ? double.NaN : values[2, 7];
				// The "no output" case builds no Response row, so the default Output is empty.
				MatrixData mdata = settings[0] == "no output" ? Columns(values) : Data(values);
				if (settings[0] == "unpaired") {
					// Category row 1 is Pair, because Batch was added first. Clearing item 5
					// leaves it in no sub-class.
					mdata.GetCategoryRowAt(1)[5] = new string[0];
				}
				// settings[0] only selects the case above; the remaining entries are the real
				// settings.
				Assert.Equal(message, Run(activity, mdata, out _, settings.Skip(1).ToArray()));
			}
		}

		[Theory]
		[InlineData(false, "Feature selection=None")]
		[InlineData(true, "Feature selection=From feature ranking", "Number of features=2")]
		public void ParameterOptimizationCorrelatesEachScannedValue(bool rows, params string[] settings) {
			MatrixData mdata = Data(Values(), rows);
			Assert.Null(Run(new RegressionParameterOptimization(), mdata, out _,
				settings.Prepend(rows ? "Items are in=Rows" : "Items are in=Columns").Append("Output=Response").ToArray()));
			// The result replaces the matrix: the values of the regularization, then the correlation.
			Assert.Equal(new[] {"Regularization", "Correlation"}, mdata.ColumnNames);
			// Both runs expect five regularization values, from 1 to 5.
			Assert.Equal(new double[] {1, 2, 3, 4, 5}, MainColumn(mdata, 0));
			Assert.True(MainColumn(mdata, 1).All(c => c > 0.9));
			// Each value is set before its cross-validation: more regularization fits worse.
			Assert.True(MainColumn(mdata, 1)[0] > MainColumn(mdata, 1)[4]);
			// No string columns, numeric columns or numeric rows are left after the result
			// replaces the matrix.
			Assert.Empty(mdata.StringColumnNames.Concat(mdata.NumericColumnNames).Concat(mdata.NumericRowNames));
		}

		[Fact]
		public void TheScannableSettingsFollowTheChosenMethods() {
			Parameters param = GetParameters(new RegressionParameterOptimization(), Data(Values()));
			// Choices reads the current options, so calling it after a Kernel change shows what
			// that kernel makes scannable.
			string[] Choices(string name) => ((SingleChoiceParam) param.FindParameter(name)).Values.ToArray();
			// The default kernel offers only Regularization. RBF adds Sigma, and Polynomial offers
			// Degree and Regularization.
			Assert.Equal(new[] {"Regression:Regularization"}, Choices("Parameter"));
			param.FindParameter("Kernel").StringValue = "RBF";
			Assert.Equal(new[] {"Regression:Regularization", "Regression:Sigma"}, Choices("Parameter"));
			param.FindParameter("Kernel").StringValue = "Polynomial";
			param.FindParameter("Parameter scan type").StringValue = "Two-dimensional scan";
			Assert.Equal(new[] {"Regression:Degree", "Regression:Regularization"}, Choices("Parameter 1"));
			Assert.Equal(Choices("Parameter 1"), Choices("Parameter 2"));
		}

		/// <summary>
		/// The scans expect 1, 1.5, 2 from 1 in additive steps of 0.5, and 1, 2, 4 for Sigma
		/// doubled each step.
		/// </summary>
		[Theory]
		[InlineData(new double[] {1, 1.5, 2}, "Step size=0.5")]
		[InlineData(new double[] {1, 2, 4}, "Kernel=RBF", "Parameter=Regression:Sigma", "Step type=Multiplicative", "Step size=2")]
		// Degree 2 times 1.2 rounds back to 2, so the scan moves on to 3.
		[InlineData(new double[] {2, 3, 4}, "Kernel=Polynomial", "Parameter=Regression:Degree", "Step type=Multiplicative", "Step size=1.2")]
		public void OneDimensionalScansStepFromTheCurrentValue(double[] expected, params string[] settings) {
			MatrixData mdata = Data(Values());
			Assert.Null(Run(new RegressionParameterOptimization(), mdata, out _,
				settings.Concat(new[] {"Output=Response", "Number of values=3", "Cross-validation type=n-fold"}).ToArray()));
			Assert.Equal(expected, MainColumn(mdata, 0));
			// Three distinct correlations show that each scanned value changed the fit.
			Assert.Equal(3, MainColumn(mdata, 1).Distinct().Count());
		}

		[Fact]
		public void TwoDimensionalScanCorrelatesEachPair() {
			string[] settings = {"Output=Response", "Kernel=RBF", "Parameter scan type=Two-dimensional scan",
				"Parameter 1=Regression:Sigma", "Number of values 1=2", "Parameter 2=Regression:Regularization", "Number of values 2=3",
				"Step type 2=Multiplicative", "Step size 2=0.1", "Cross-validation type=n-fold"};
			MatrixData mdata = Data(Values());
			Assert.Null(Run(new RegressionParameterOptimization(), mdata, out _, settings));
			Assert.Equal(new[] {"Sigma", "Regularization", "Correlation"}, mdata.ColumnNames);
			// The first parameter varies slowest: each Sigma is paired with every Regularization
			// value, giving 2 × 3 = 6 rows.
			Assert.Equal(new double[] {1, 1, 1, 2, 2, 2}, MainColumn(mdata, 0));
			// Repeated multiplication by 0.1 is inexact, so the values are rounded to 9 digits
			// before comparing.
			Assert.Equal(new[] {1, 0.1, 0.01, 1, 0.1, 0.01}, MainColumn(mdata, 1).Select(v => Math.Round(v, 9)));
			Assert.Equal("The two parameters to be scanned are identical. Please select two distinct parameters.",
				Run(new RegressionParameterOptimization(), Data(Values()), out _, settings.Append("Parameter 2=Regression:Sigma").ToArray()));
		}
	}
}
