using System;
using System.Linq;
using PerseusApi.Matrix;
using Xunit;
using static PluginLearning.Tests.Host;

namespace PluginLearning.Tests {
	public class KernelTests {
		// Four features of six samples, with no two samples alike.
		private static MatrixData Data() {
			return Columns(Matrix(4, 6, (i, j) => Math.Sin(3 * i + 2 * j) + j * (i % 2)));
		}

		[Fact]
		public void KernelPcaReplacesTheRowsWithCentredComponents() {
			MatrixData mdata = Data();
			mdata.AddStringColumn("Feature", "", new[] {"a", "b", "c", "d"});
			Assert.Null(Run(new KernelPcaProc(), mdata, out _, "Kernel=RBF", "Sigma=2"));
			// Six centred samples span five dimensions in the RBF kernel's feature space.
			Assert.Equal(5, mdata.RowCount);
			Assert.Equal(6, mdata.ColumnCount);
			Assert.Equal(new[] {"Component"}, mdata.StringColumnNames);
			Assert.Equal(Enumerable.Range(1, 5).Select(i => "Component " + i), mdata.StringColumns[0]);
			for (int i = 0; i < 5; i++) {
				Assert.Equal(0, Enumerable.Range(0, 6).Sum(j => mdata.Values[i, j]), 6);
			}
			// The components come in descending order of eigenvalue.
			double Spread(int i) => Enumerable.Range(0, 6).Sum(j => mdata.Values[i, j] * mdata.Values[i, j]);
			Assert.True(Spread(0) > Spread(1) && Spread(1) > Spread(4));
		}

		[Fact]
		public void KernelCanonicalCorrelationReplacesTheRowsWithComponents() {
			MatrixData mdata = Data();
			Assert.Null(Run(new KernelCanonicalCorrelationProc(), mdata, out _, "Kernel=Polynomial", "Degree=3", "Eta=0.5"));
			Assert.Equal(5, mdata.RowCount);
			Assert.Equal(Enumerable.Range(1, 5).Select(i => "Component " + i), mdata.StringColumns[0]);
		}

		[Fact]
		public void LinearKernelScoresAreTheCentredSamplesAlongTheirLine() {
			foreach (IMatrixProcessing activity in new IMatrixProcessing[] {new KernelPcaProc(), new KernelCanonicalCorrelationProc()}) {
				// Samples j * (1, 2): centred, they lie at (j - 1) * sqrt(5) along the line.
				MatrixData mdata = Columns(Matrix(2, 3, (i, j) => (i + 1) * j));
				Assert.Null(Run(activity, mdata, out _, "Kernel=Linear"));
				Assert.Equal(1, mdata.RowCount);
				for (int j = 0; j < 3; j++) {
					Assert.Equal(Math.Abs(j - 1) * Math.Sqrt(5), Math.Abs(mdata.Values[0, j]), 9);
				}
			}
		}

		[Theory]
		[InlineData(1, "Kernel=Linear")]
		[InlineData(2, "Kernel=Polynomial", "Degree=2")]
		public void OnlyComponentsWithNonNegligibleEigenvaluesAreKept(int components, params string[] settings) {
			// All features are multiples of one: the centred samples lie on a line.
			MatrixData mdata = Columns(Matrix(3, 6, (i, j) => (i + 1) * j));
			Assert.Null(Run(new KernelPcaProc(), mdata, out _, settings));
			// A line has one linear direction, and a quadratic kernel adds the squares: two.
			Assert.Equal(components, mdata.RowCount);
		}

		[Theory]
		[InlineData(double.NaN, "The expression data contains invalid values.")]
		[InlineData(double.PositiveInfinity, "The expression data contains invalid values.")]
		[InlineData(null, "Data contains no expression columns.")]
		public void InvalidOrMissingValuesGiveTheActivitysMessage(double? value, string message) {
			foreach (IMatrixProcessing activity in new IMatrixProcessing[] {new KernelPcaProc(), new KernelCanonicalCorrelationProc()}) {
				MatrixData mdata = value == null ? Columns(new double[4, 0]) : Data();
				if (value != null) {
					mdata.Values.Set(2, 3, value.Value);
				}
				Assert.Equal(message, Run(activity, mdata, out _));
			}
		}
	}
}
