/*
 * Checks the three sequence activities on a three-item matrix. It checks the parameter list, the
 * default Outputs selection and the thread count. Running with default settings must leave the
 * matrix as it is and return no supplementary tables.
 */
using System.Linq;
using BaseLibS.Param;
using PerseusApi.Matrix;
using Xunit;
using static PluginLearning.Tests.Host;

namespace PluginLearning.Tests {
	public class SequenceTests {
		[Fact]
		public void SequenceStepsOpenTheirDialogsAndLeaveTheMatrixAsItIs() {
			// Rows turns a 2×3 matrix into three items with main columns F0 and F1 and a Sample
			// column S0–S2.
			MatrixData mdata = Rows(Matrix(2, 3, (i, j) => i + j));
			mdata.AddNumericColumn("Score", "", new double[] {1, 2, 3});
			Parameters param = GetParameters(new SequenceRegressionProcessing(), mdata, "Sequences=Sample", "Outputs=Score");
			Assert.Equal(new[] {"Sequences", "Modifications", "Numerical metadata", "Categorical metadata", "Outputs",
				"Sub-classes", "Regression algorithm", "Cross-validate assigned items", "Predict unassigned items",
				"Number of threads"}, param.GetAllParameters().Select(p => p.Name));
			// Outputs given by name is stored as index 0, the position of Score among the numeric
			// columns.
			Assert.Equal(new[] {0}, param.GetParam<int[]>("Outputs").Value);
			foreach (IMatrixProcessing activity in new IMatrixProcessing[] {new SequenceClassificationProcessing(),
				new SequenceRegressionProcessing(), new SequenceRegressionParameterOptimization()}) {
				Assert.True(activity.GetMaxThreads(GetParameters(activity, mdata)) >= 1);
				Assert.Null(Run(activity, mdata, out IMatrixData[] suppl));
				Assert.Null(suppl);
				// suppl is null, so the expected count is 0.
				Assert.Equal(activity.NumSupplTables, suppl?.Length ?? 0);
				Assert.Equal(new[] {"F0", "F1"}, mdata.ColumnNames);
				Assert.Equal(3, mdata.RowCount);
			}
		}
	}
}
