using BaseLibS.Num.Vector;
using BaseLibS.Param;
using PerseusApi.Matrix;

namespace PluginLearning {
	public static class RegressionProcessing {
		/// <summary>
		/// Returns null on success, otherwise an error message. y may hold NaN for items whose
		/// output is unknown.
		/// </summary>
		public static string GetData(IMatrixData mdata, out BaseVector[] data, out double[] y,
			out string[][] subGroups, bool rows, Parameters p) {
			data = null;
			y = null;
			subGroups = null;
			int ind = p.GetParam<int>("Output").Value;
			if (rows) {
				// With items in rows, the output comes from a numeric column.
				if (ind < 0) {
					return "Please specify a numeric column with the output values";
				}
				y = mdata.NumericColumns[ind];
				data = new BaseVector[mdata.RowCount];
				for (int i = 0; i < data.Length; i++) {
					BaseVector v = mdata.Values.GetRow(i);
					if (v.ContainsNaNOrInf()) {
						return "The data contains invalid or missing values.";
					}
					data[i] = v;
				}
			} else {
				if (ind < 0) {
					return "Please specify a numeric row with the output values";
				}
				y = mdata.NumericRows[ind];
				int ind2 = p.GetParam<int>("Sub-classes").Value;
				// Sub-classes choice 0 means none, so the category row index is shifted down by
				// one.
				subGroups = ind2 == 0 ? null : mdata.GetCategoryRowAt(ind2 - 1);
				data = new BaseVector[mdata.ColumnCount];
				for (int i = 0; i < data.Length; i++) {
					BaseVector v = mdata.Values.GetColumn(i);
					if (v.ContainsNaNOrInf()) {
						return "The data contains invalid or missing values.";
					}
					data[i] = v;
				}
			}
			return null;
		}
	}
}
