/*
 * These tests drive ClassificationProcessing end to end through the Host helpers. Each test builds
 * a small matrix of items with their class labels, runs the activity with NAME=VALUE settings, and
 * then reads both the rewritten matrix and its first supplementary table, the confusion matrix.
 * Run returns null when it succeeds and the error text when it fails. The data are built so that
 * the expected outcome can be worked out by hand, mostly with a single nearest neighbour.
 */
using System;
using System.Linq;
using PerseusApi.Matrix;
using BaseLibS.Param;
using Xunit;
using static PluginLearning.Tests.Host;

namespace PluginLearning.Tests {
	public class ClassificationTests {
		/// <summary>
		/// Twelve items carry a class, four for each class; the last two are unassigned, so they
		/// are predicted rather than cross-validated.
		/// </summary>
		private static readonly string[] groups = {"A", "A", "A", "A", "B", "B", "B", "B", "C", "C", "C", "C", "", ""};
		/// <summary>
		/// The batches alternate, so every class has two items in each batch, and Batch used as the
		/// classes gives only two groups.
		/// </summary>
		private static readonly string[] batches = {"b1", "b2", "b1", "b2", "b1", "b2", "b1", "b2", "b1", "b2", "b1", "b2", "b1", "b2"};

		// Feature 0 separates A (about 0), B (10) and C (20); the two unassigned items sit at 1
		// and 19. Features 1 and 2 are small noise.
		private static double[,] Values() {
			double[] centres = {0, 0, 0, 0, 10, 10, 10, 10, 20, 20, 20, 20, 1, 19};
			// Features are rows and items are columns; the noise (j*7+i*3)%5*0.1 lies between 0
			// and 0.4, for example 0.2 for feature 1 of item 2.
			return Matrix(3, 14, (i, j) => (i == 0 ? centres[j] : 0) + (j * 7 + i * 3) % 5 * 0.1);
		}

		private static MatrixData Data(double[,] values) {
			MatrixData mdata = Columns(values);
			mdata.AddCategoryRow("Group", "", Labels(groups));
			mdata.AddCategoryRow("Batch", "", Labels(batches));
			// Items 2k and 2k+1 share pair pk, so every pair lies within one class or among the
			// unassigned items.
			mdata.AddCategoryRow("Pair", "", Labels(Enumerable.Range(0, 14).Select(j => "p" + j / 2).ToArray()));
			return mdata;
		}

		private static int Correct(IMatrixData confusion) {
			// Rows of the confusion matrix are the true classes and columns the predicted ones, so
			// its diagonal sums to the number of items classified correctly.
			return Enumerable.Range(0, confusion.RowCount).Sum(i => (int) confusion.Values[i, i]);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CrossValidatesAssignedAndPredictsUnassignedItems(bool rows) {
			MatrixData mdata = Data(Values());
			if (rows) {
				mdata = Rows(Values());
				mdata.AddCategoryColumn("Group", "", Labels(groups));
			}
			Assert.Null(Run(new ClassificationProcessing(), mdata, out IMatrixData[] suppl, rows ? "Items are in=Rows" : "Items are in=Columns"));
			Assert.Equal(new[] {"A", "B", "C"}, mdata.ColumnNames);
			Assert.Equal(14, mdata.RowCount);
			// The cross-validated items come first, then the predicted ones in input order.
			string[] samples = Column(mdata, "Sample");
			string[] winners = Column(mdata, "Winner");
			Assert.Equal(new[] {"S12", "S13"}, samples.Skip(12));
			Assert.Equal(new[] {"A", "C"}, winners.Skip(12));
			for (int i = 0; i < 12; i++) {
				Assert.Equal(groups[int.Parse(samples[i].Substring(1))], winners[i]);
				Assert.Equal(winners[i], Column(mdata, "Group")[i]);
			}
			// Each score is the share of the five nearest neighbours in that class.
			Assert.Equal(new[] {0.6, 0.4, 0}, Enumerable.Range(0, 3).Select(j => mdata.Values[0, j]));
			// For the first item, a cross-validated A, the five nearest training items are its
			// three fellow A items and two B items near 10, which gives the scores 0.6, 0.4 and 0
			// above.
			Assert.Equal("A;B", Column(mdata, "Winners")[0]);
			Assert.Equal(new[] {"Predicted: A", "Predicted: B", "Predicted: C"}, suppl[0].ColumnNames);
			Assert.Equal(new[] {"True: A", "True: B", "True: C"}, suppl[0].StringColumns[0]);
			Assert.Equal(12, Correct(suppl[0]));
		}

		[Theory]
		[InlineData("Cross-validation type=Leave one out")]
		[InlineData("Cross-validation type=n-fold", "n=3")]
		[InlineData("Cross-validation type=Random sampling", "Predict unassigned items=false")]
		public void EachCrossValidationTypeTestsEveryAssignedItem(params string[] settings) {
			MatrixData mdata = Data(Values());
			// With one neighbour, every assigned item's nearest other assigned item belongs to its
			// own class, so each scheme gets all 12 right; the random-sampling case turns
			// prediction off because the activity refuses to combine the two.
			Assert.Null(Run(new ClassificationProcessing(), mdata, out IMatrixData[] suppl, settings.Append("Number of neighbours=1").ToArray()));
			Assert.Equal(12, Correct(suppl[0]));
			if (settings[0].EndsWith("sampling")) {
				// Vote shares less the share of chance: each row sums to zero.
				Assert.Equal(12, mdata.RowCount);
				Assert.All(Enumerable.Range(0, 12), i => Assert.Equal(0, mdata.Values[i, 0] + mdata.Values[i, 1] + mdata.Values[i, 2], 6));
			}
		}

		[Fact]
		public void ItemsOfOneSubClassAreLeftOutTogether() {
			// Each pair holds two equal items, and the nearest other pair is of another class.
			double[] x = {0, 0, 5, 5, 5.2, 5.2, 0.2, 0.2};
			string[] classes = {"A", "A", "A", "A", "B", "B", "B", "B"};
			MatrixData Pairs() {
				MatrixData mdata = Columns(Matrix(2, 8, (i, j) => x[j]));
				mdata.AddCategoryRow("Class", "", Labels(classes));
				mdata.AddCategoryRow("Pair", "", Labels(Enumerable.Range(0, 8).Select(j => "p" + j / 2).ToArray()));
				return mdata;
			}
			// Class A sits at 0 and 5 and class B at 5.2 and 0.2. Leaving out one item leaves its
			// twin at distance 0, so all 8 come out right. Leaving out the whole pair makes the
			// other class's pair, 0.2 away, the nearest, so none does.
			Assert.Null(Run(new ClassificationProcessing(), Pairs(), out IMatrixData[] apart, "Number of neighbours=1"));
			Assert.Equal(8, Correct(apart[0]));
			Assert.Null(Run(new ClassificationProcessing(), Pairs(), out IMatrixData[] together, "Number of neighbours=1", "Sub-classes=Pair"));
			Assert.Equal(0, Correct(together[0]));
		}

		[Fact]
		public void AnovaRanksTheBlockCentredFeatureFirst() {
			// Feature 0 carries the classes under a large batch offset; features 1 to 3 are noise.
			double[,] values = Matrix(4, 14, (i, j) => i == 0 ? Values()[0, j] / 10 + (j % 2) * 1000 : (j * 37 + i * 11) % 17);
			string[] settings = {"Feature selection=From feature ranking", "Number of features=1", "Number of neighbours=1", "Predict unassigned items=false"};
			Assert.Null(Run(new ClassificationProcessing(), Data(values), out IMatrixData[] plain, settings));
			Assert.True(Correct(plain[0]) < 12);
			Assert.Null(Run(new ClassificationProcessing(), Data(values), out IMatrixData[] blocks, settings.Append("Blocks=Batch").ToArray()));
			Assert.Equal(12, Correct(blocks[0]));
		}

		[Fact]
		public void ChoosingTheClassesSetsTheGroupWiseSizes() {
			Parameters param = GetParameters(new ClassificationProcessing(), Data(Values()), "Feature selection=From feature ranking",
				"Group-wise feature sel.=true", "Classes=Group", "Group-wise n. of features=A:1;C:3");
			DictionaryIntValueParam sizes = (DictionaryIntValueParam) param.FindParameter("Group-wise n. of features");
			Assert.Equal("A:1;C:3", sizes.StringValue);
			param.FindParameter("Classes").StringValue = "Group";
			// Sizes already set survive a change of classes, and the new class B gets 100.
			Assert.Equal("A:1;B:100;C:3", sizes.StringValue);
			Assert.True(param.FindParameter("Group-wise feature sel.") is BoolWithSubParams {Value: true});
			// With fewer than three classes, group-wise selection is switched off.
			param.FindParameter("Classes").StringValue = "Batch";
			// Neither b1 nor b2 had a size, so both take 100, and the group-wise parameter drops
			// out of the tree.
			Assert.Equal("b1:100;b2:100", sizes.StringValue);
			Assert.Null(param.FindParameter("Group-wise n. of features"));
		}

		[Fact]
		public void GroupWiseSelectionTrainsOnTheTopFeaturesOfEachClass() {
			// Feature g is high in class g alone; features 3 to 5 are large noise.
			double[,] values = Matrix(6, 14, (i, j) => i < 3 ? (groups[j] == "ABC"[i].ToString() ? 10 : 0) + j % 3 * 0.1 : (j * 37 + i * 11) % 17 * 10);
			string[] settings = {"Feature selection=From feature ranking", "Number of features=1", "Number of neighbours=1"};
			Assert.Null(Run(new ClassificationProcessing(), Data(values), out IMatrixData[] single, settings));
			Assert.True(Correct(single[0]) < 12);
			Assert.Null(Run(new ClassificationProcessing(), Data(values), out IMatrixData[] groupWise, settings.Concat(new[] {
				"Group-wise feature sel.=true", "Classes=Group", "Group-wise n. of features=A:1;B:1;C:1"}).ToArray()));
			Assert.Equal(12, Correct(groupWise[0]));
		}

		[Fact]
		public void SecondContributionFitsTheItemBetweenTwoClassMeans() {
			double[][] means = {new double[] {1, 2, 3, 4}, new double[] {4, 3, 2, 1}, new double[] {1, 1, 1, 5}};
			// Three items a class whose mean is the class's, and one item three quarters A and one
			// quarter B.
			double[,] values = Matrix(4, 10, (i, j) => j == 9 ? 0.75 * means[0][i] + 0.25 * means[1][i] :
				means[j / 3][i] + (i == 0 ? new[] {0.1, -0.1, 0}[j % 3] : 0));
			// The offsets 0.1, -0.1 and 0 on feature 0 cancel within each class, so every class
			// mean is exactly its row of means.
			MatrixData mdata = Columns(values);
			mdata.AddCategoryRow("Group", "", Labels("A", "A", "A", "B", "B", "B", "C", "C", "C", ""));
			Assert.Null(Run(new ClassificationProcessing(), mdata, out _, "Cross-validate assigned items=false",
				"Determine second contribution=true", "Number of neighbours=1"));
			Assert.Equal(new[] {"A"}, Column(mdata, "Winner"));
			Assert.Equal(new[] {"B"}, Column(mdata, "Second"));
			Assert.Equal(new[] {"Alpha", "Corr"}, mdata.NumericColumnNames);
			// Alpha equals B's share of 0.25 in item 9's mix, and Corr is 1 because the mix fits
			// exactly.
			Assert.Equal(0.25, mdata.NumericColumns[0][0], 9);
			Assert.Equal(1, mdata.NumericColumns[1][0], 9);
		}

		[Theory]
		[InlineData("Select at least one of 'cross-validate' and 'predict'", "Cross-validate assigned items=false", "Predict unassigned items=false")]
		[InlineData("There are no unassigned items to predict.", "Classes=Batch", "Cross-validate assigned items=false")]
		[InlineData("There have to be at least two groups", "Classes=Pair")]
		[InlineData("Group-wise feature selection only works for three or more groups.", "Classes=Batch",
			"Feature selection=From feature ranking", "Group-wise feature sel.=true")]
		[InlineData("When combining cross-validation and prediction, please do not use random sampling.", "Cross-validation type=Random sampling")]
		[InlineData("All items of a sub-class have to be in the same class.", "Sub-classes=Batch")]
		[InlineData("Please specify a category row with the classes", "no classes")]
		[InlineData("Please specify a category column with the classes", "no classes", "Items are in=Rows")]
		[InlineData("The data contains invalid or missing values.", "NaN")]
		public void RefusesWhatItCannotClassify(string message, params string[] settings) {
			double[,] values = Values();
			// Feature 1 of item 5 becomes NaN only in the case marked "NaN".
			values[1, 5] = settings[0] == "NaN" ? double.NaN : values[1, 5];
			MatrixData mdata = settings[0] == "no classes" ? Columns(values) : Data(values);
			// Markers without '=' only choose the data and are not passed on as settings.
			Assert.Equal(message, Run(new ClassificationProcessing(), mdata, out _, settings.Where(s => s.Contains('=')).ToArray()));
		}
	}
}
