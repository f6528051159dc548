// Stands in for the host program's API, which can't be had here: the interface that every
// activity implements, the matrix interfaces, ProcessInfo and the host's plug-in utilities.
using System.Collections.Generic;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num.Matrix;
using BaseLibS.Param;
using BaseLibS.Util;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;

namespace PerseusApi.Matrix {
	public interface IMatrixProcessing {
		string Name { get; }
		string Heading { get; }
		string Description { get; }
		bool IsActive { get; }
		float DisplayRank { get; }
		bool HasButton { get; }
		Bitmap2 DisplayImage { get; }
		string Url { get; }
		string HelpOutput { get; }
		string[] HelpSupplTables { get; }
		int NumSupplTables { get; }
		string[] HelpDocuments { get; }
		int NumDocuments { get; }
		int GetMaxThreads(Parameters parameters);
		Parameters GetParameters(IMatrixData mdata, ref string errorString);

		void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables,
			ref IDocumentData[] documents, ProcessInfo processInfo);
	}

	public interface IMatrixData : IDataWithAnnotationRows, IDataWithAnnotationColumns {
		string Name { get; set; }
		int RowCount { get; }
		List<string> ColumnNames { get; set; }
		List<string> ColumnDescriptions { get; set; }
		MatrixIndexer Values { get; }
		MatrixIndexer Quality { get; }
		BoolMatrixIndexer IsImputed { get; }
		List<string[]> StringColumns { get; }
		List<double[]> NumericColumns { get; }
		List<string> MultiNumericColumnNames { get; }
		List<double[][]> MultiNumericColumns { get; }
		List<string> CategoryRowNames { get; }
		List<string> NumericRowNames { get; }
		List<double[]> NumericRows { get; }
		string[][] GetCategoryColumnAt(int index);
		string[] GetCategoryColumnValuesAt(int index);
		string[][] GetCategoryRowAt(int index);
		string[] GetCategoryRowValuesAt(int index);
		void AddStringColumn(string name, string description, string[] values);
		void AddCategoryColumn(string name, string description, string[][] values);
		void AddNumericColumn(string name, string description, double[] values);
		void AddNumericRow(string name, string description, double[] values);
		void AddCategoryRow(string name, string description, string[][] values);

		void SetAnnotationColumns(List<string> stringColumnNames, List<string[]> stringColumns,
			List<string> categoryColumnNames, List<string[][]> categoryColumns, List<string> numericColumnNames,
			List<double[]> numericColumns, List<string> multiNumericColumnNames, List<double[][]> multiNumericColumns);

		void ClearAnnotationColumns();
		void ClearAnnotationRows();
		void Clear();
		IMatrixData CreateNewInstance();
	}
}

namespace PerseusApi.Generic {
	public interface IDataWithAnnotationRows {
		int ColumnCount { get; }
	}

	public class ProcessInfo {
		public int NumThreads { get; set; } = 1;
		public string ErrString { get; set; }
		public List<ThreadDistributor> threadDistributors = new List<ThreadDistributor>();
	}
}

namespace PerseusApi.Document {
	public interface IDocumentData {
	}
}

namespace PerseusPluginLib.Utils {
	public static class PerseusPluginUtils {
		public static List<string[][]> GetCategoryColumns(IMatrixData mdata) {
			List<string[][]> result = new List<string[][]>();
			for (int i = 0; i < mdata.CategoryColumnNames.Count; i++) {
				result.Add(mdata.GetCategoryColumnAt(i));
			}
			return result;
		}

		public static List<string[][]> GetCategoryRows(IMatrixData mdata) {
			List<string[][]> result = new List<string[][]>();
			for (int i = 0; i < mdata.CategoryRowNames.Count; i++) {
				result.Add(mdata.GetCategoryRowAt(i));
			}
			return result;
		}
	}
}
