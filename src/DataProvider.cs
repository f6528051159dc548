/*
 * Turns the category labels of a matrix's rows or columns into integer group codes, optionally
 * limited to a subset of item positions. SubIndices composes subsets: the positions it receives
 * are relative to the current subset and are mapped back through the stored indices to the
 * original items.
 */
using BaseLibS.Api;
using BaseLibS.Num;
using NumPluginBase;
using PerseusApi.Generic;
using PerseusApi.Matrix;

namespace PluginLearning {
	public class DataProvider : IGroupDataProvider {
		private readonly bool itemsAreInRows;
		private readonly IMatrixData mdata;
		private readonly int[] indices;

		public DataProvider(IMatrixData mdata, bool itemsAreInRows)
			: this(mdata, itemsAreInRows, null) {
		}

		/// <summary>
		/// A null indices array selects all items.
		/// </summary>
		public DataProvider(IMatrixData mdata, bool itemsAreInRows, int[] indices) {
			this.mdata = mdata;
			this.itemsAreInRows = itemsAreInRows;
			this.indices = indices;
		}

		public string[] CategoryNames =>
			itemsAreInRows ? mdata.CategoryColumnNames.ToArray() : mdata.CategoryRowNames.ToArray();

		private string[][] GetGroupDataImpl(int ind) {
			// A negative category index gives null instead of reading a category.
			if (ind < 0) {
				return null;
			}
			return itemsAreInRows ? mdata.GetCategoryColumnAt(ind) : mdata.GetCategoryRowAt(ind);
		}

		public int[][] GetGroupData(int ind, out int ngroups) {
			string[][] vals = GetGroupDataOnIndices(ind);
			// The distinct labels are collected from the selected items only, so ngroups counts
			// the labels present in the subset.
			string[] u = ArrayUtils.UniqueValues(ArrayUtils.Concat(vals));
			ngroups = u.Length;
			return NumPluginUtils.GetIntGroups(u, vals);
		}

		private string[][] GetGroupDataOnIndices(int ind) {
			string[][] vals = GetGroupDataImpl(ind);
			return indices == null ? vals : ArrayUtils.SubArray(vals, indices);
		}

		public IGroupDataProvider SubIndices(int[] o) {
			// With stored indices {4,7,9} and o = {2,0}, the new provider selects items {9,4}.
			return new DataProvider(mdata, itemsAreInRows, indices == null ? o : ArrayUtils.SubArray(indices, o));
		}
	}
}
