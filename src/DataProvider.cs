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
		/// A null indices array is handed straight to SubArray, so what null selects depends on
		/// that call.
		/// </summary>
		public DataProvider(IMatrixData mdata, bool itemsAreInRows, int[] indices) {
			this.mdata = mdata;
			this.itemsAreInRows = itemsAreInRows;
			this.indices = indices;
		}

		public string[] CategoryNames =>
			itemsAreInRows ? mdata.CategoryColumnNames.ToArray() : mdata.CategoryRowNames.ToArray();

		private string[][] GetGroupDataImpl(int ind) {
			if (ind < 0) {
				return null;
			}
			return itemsAreInRows ? mdata.GetCategoryColumnAt(ind) : mdata.GetCategoryRowAt(ind);
		}

		public int[][] GetGroupData(int ind, out int ngroups) {
			// Group labels are taken only over the selected indices, so ngroups counts just the
			// distinct labels seen there.
			string[][] vals = GetGroupDataOnIndices(ind);
			string[] u = ArrayUtils.UniqueValues(ArrayUtils.Concat(vals));
			ngroups = u.Length;
			return NumPluginUtils.GetIntGroups(u, vals);
		}

		private string[][] GetGroupDataOnIndices(int ind) {
			return ArrayUtils.SubArray(GetGroupDataImpl(ind), indices);
		}

		/// <summary>
		/// The indices given in o are positions within the current subset, not within the whole
		/// matrix, so nesting composes the selections.
		/// </summary>
		public IGroupDataProvider SubIndices(int[] o) {
			return new DataProvider(mdata, itemsAreInRows, ArrayUtils.SubArray(indices, o));
		}
	}
}
