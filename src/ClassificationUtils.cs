/*
 * Builds one feature vector per item, taken from the matrix rows or from its columns, along with
 * each item's class labels from the category column or row chosen under "Classes". It returns an
 * error message, or null on success. On a message the out arrays may be null or only partly
 * filled, so callers must check the string first.
 */
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using PerseusApi.Generic;
using PerseusApi.Matrix;

namespace PluginLearning {
	public static class ClassificationUtils {
		public static string GetData(IMatrixData mdata, out BaseVector[] data, out string[][] groups,
			out string[][] subGroups, bool rows, Parameters p) {
			data = null;
			groups = null;
			subGroups = null;
			if (rows) {
				int ind = p.GetParam<int>("Classes").Value;
				if (ind < 0) {
					return "Please specify a category column with the classes";
				}
				groups = mdata.GetCategoryColumnAt(ind);
				data = new BaseVector[mdata.RowCount];
				for(int i=0; i<data.Length; i++) {
					BaseVector v = mdata.Values.GetRow(i);
					// One NaN or infinite entry in any row stops the whole extraction.
					if (v.ContainsNaNOrInf()) {
						return "The data contains invalid or missing values.";
					}
					data[i] = v;
				}
			} else {
				int ind = p.GetParam<int>("Classes").Value;
				if (ind < 0) {
					return "Please specify a category row with the classes";
				}
				groups = mdata.GetCategoryRowAt(ind);
				int ind2 = p.GetParam<int>("Sub-classes").Value;
				// A value of 0 leaves subGroups null; any other value n reads category row n-1, so
				// 2 selects row 1.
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
