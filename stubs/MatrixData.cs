// Stands in for the host program's matrix: the main values with their quality and imputation
// flags, column names, annotation columns (one value a row) and annotation rows (one value a
// main column).
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Num.Matrix;

namespace PerseusApi.Matrix {
	public class MatrixData : IMatrixData {
		public string Name { get; set; }
		public List<string> ColumnNames { get; set; }
		public List<string> ColumnDescriptions { get; set; }
		public MatrixIndexer Values { get; private set; }
		public MatrixIndexer Quality { get; private set; }
		public BoolMatrixIndexer IsImputed { get; private set; }
		public int RowCount => Values.RowCount;
		public int ColumnCount => Values.ColumnCount;
		public List<string> StringColumnNames { get; private set; }
		public List<string[]> StringColumns { get; private set; }
		public List<string> CategoryColumnNames { get; private set; }
		private List<string[][]> categoryColumns;
		public List<string> NumericColumnNames { get; private set; }
		public List<double[]> NumericColumns { get; private set; }
		public List<string> MultiNumericColumnNames { get; private set; }
		public List<double[][]> MultiNumericColumns { get; private set; }
		public List<string> CategoryRowNames { get; private set; }
		private List<string[][]> categoryRows;
		public List<string> NumericRowNames { get; private set; }
		public List<double[]> NumericRows { get; private set; }

		/// <summary>An empty matrix.</summary>
		public MatrixData() {
			Clear();
		}

		public string[][] GetCategoryColumnAt(int index) {
			return categoryColumns[index];
		}

		public string[] GetCategoryColumnValuesAt(int index) {
			return ArrayUtils.UniqueValues(ArrayUtils.Concat(categoryColumns[index]));
		}

		public string[][] GetCategoryRowAt(int index) {
			return categoryRows[index];
		}

		public string[] GetCategoryRowValuesAt(int index) {
			return ArrayUtils.UniqueValues(ArrayUtils.Concat(categoryRows[index]));
		}

		/// <summary>
		/// This stub drops the description argument and stores no annotation descriptions, while
		/// the host's matrix keeps a description for each annotation column and row.
		/// </summary>
		public void AddStringColumn(string name, string description, string[] values) {
			StringColumnNames.Add(name);
			StringColumns.Add(values);
		}

		public void AddCategoryColumn(string name, string description, string[][] values) {
			CategoryColumnNames.Add(name);
			categoryColumns.Add(values);
		}

		public void AddNumericColumn(string name, string description, double[] values) {
			NumericColumnNames.Add(name);
			NumericColumns.Add(values);
		}

		public void AddNumericRow(string name, string description, double[] values) {
			NumericRowNames.Add(name);
			NumericRows.Add(values);
		}

		public void AddCategoryRow(string name, string description, string[][] values) {
			CategoryRowNames.Add(name);
			categoryRows.Add(values);
		}

		/// <summary>
		/// Callers hand the matrix's own lists back to it, so every list is copied.
		/// </summary>
		public void SetAnnotationColumns(List<string> stringColumnNames, List<string[]> stringColumns,
			List<string> categoryColumnNames, List<string[][]> categoryColumns, List<string> numericColumnNames,
			List<double[]> numericColumns, List<string> multiNumericColumnNames, List<double[][]> multiNumericColumns) {
			StringColumnNames = new List<string>(stringColumnNames);
			StringColumns = new List<string[]>(stringColumns);
			CategoryColumnNames = new List<string>(categoryColumnNames);
			this.categoryColumns = new List<string[][]>(categoryColumns);
			NumericColumnNames = new List<string>(numericColumnNames);
			NumericColumns = new List<double[]>(numericColumns);
			MultiNumericColumnNames = new List<string>(multiNumericColumnNames);
			MultiNumericColumns = new List<double[][]>(multiNumericColumns);
		}

		public void ClearAnnotationColumns() {
			SetAnnotationColumns(new List<string>(), new List<string[]>(), new List<string>(), new List<string[][]>(),
				new List<string>(), new List<double[]>(), new List<string>(), new List<double[][]>());
		}

		public void ClearAnnotationRows() {
			CategoryRowNames = new List<string>();
			categoryRows = new List<string[][]>();
			NumericRowNames = new List<string>();
			NumericRows = new List<double[]>();
		}

		public void Clear() {
			Name = null;
			ColumnNames = new List<string>();
			ColumnDescriptions = new List<string>();
			Values = new DoubleMatrixIndexer(new double[0, 0]);
			Quality = new DoubleMatrixIndexer(new double[0, 0]);
			IsImputed = new BoolMatrixIndexer();
			ClearAnnotationColumns();
			ClearAnnotationRows();
		}

		public IMatrixData CreateNewInstance() {
			return new MatrixData();
		}
	}
}
