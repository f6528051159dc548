/*
 * Helpers that drive a matrix activity the way the host does, and that build test matrices and
 * read results back. GetParameters asks the activity for its parameters for the given data, then
 * applies "name=value" settings in order. Run builds on it: it calls ProcessData with two threads
 * and null supplementary tables and documents, then returns the error string. Columns puts samples
 * in the main columns; Rows transposes the same values so the features become the columns.
 */
using System;
using System.Linq;
using BaseLibS.Param;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;

namespace PluginLearning.Tests {
	/// <summary>Runs an activity as the host does: GetParameters, settings by name, ProcessData.</summary>
	internal static class Host {
		public static Parameters GetParameters(IMatrixProcessing activity, IMatrixData mdata, params string[] settings) {
			string errorString = null;
			Parameters param = activity.GetParameters(mdata, ref errorString);
			foreach (string setting in settings) {
				// Each setting must contain an '='. The name is the text before the first '=', and
				// the value is everything after it, so a value may itself contain '='.
				int eq = setting.IndexOf('=');
				// Settings are applied in order, so a later setting with the same name overrides
				// an earlier one. TwoDimensionalScanCorrelatesEachPair relies on this when it
				// appends a second "Parameter 2".
				param.FindParameter(setting.Substring(0, eq)).StringValue = setting.Substring(eq + 1);
			}
			return param;
		}

		public static string Run(IMatrixProcessing activity, IMatrixData mdata, out IMatrixData[] supplTables,
			params string[] settings) {
			Parameters param = GetParameters(activity, mdata, settings);
			ProcessInfo processInfo = new ProcessInfo {NumThreads = 2};
			// Both arrays start as null and are passed by ref, so the caller sees null when the
			// activity produces no supplementary tables.
			supplTables = null;
			IDocumentData[] documents = null;
			activity.ProcessData(mdata, param, ref supplTables, ref documents, processInfo);
			return processInfo.ErrString;
		}

		/// <summary>values[feature, sample]: samples are the main columns.</summary>
		public static MatrixData Columns(double[,] values) {
			MatrixData mdata = new MatrixData();
			mdata.Values.Set(values);
			mdata.ColumnNames = Enumerable.Range(0, values.GetLength(1)).Select(j => "S" + j).ToList();
			mdata.ColumnDescriptions = mdata.ColumnNames.ToList();
			return mdata;
		}

		/// <summary>The same samples as rows: the main columns are the features.</summary>
		public static MatrixData Rows(double[,] values) {
			// The transpose swaps the dimensions: a 2×3 input becomes a 3×2 matrix with t[j, i] =
			// values[i, j].
			double[,] t = new double[values.GetLength(1), values.GetLength(0)];
			for (int i = 0; i < values.GetLength(0); i++) {
				for (int j = 0; j < values.GetLength(1); j++) {
					t[j, i] = values[i, j];
				}
			}
			MatrixData mdata = Columns(t);
			mdata.ColumnNames = Enumerable.Range(0, t.GetLength(1)).Select(j => "F" + j).ToList();
			// The samples are named "S" + j, as Columns names them, so a sample keeps the same
			// name in both layouts.
			mdata.AddStringColumn("Sample", "", Enumerable.Range(0, values.GetLength(1)).Select(j => "S" + j).ToArray());
			return mdata;
		}

		/// <summary>One label an item; an empty string leaves it without one.</summary>
		public static string[][] Labels(params string[] labels) {
			// Labels("a", "") gives [["a"], []].
			return labels.Select(l => l.Length == 0 ? new string[0] : new[] {l}).ToArray();
		}

		public static double[,] Matrix(int rows, int columns, Func<int, int, double> value) {
			double[,] result = new double[rows, columns];
			for (int i = 0; i < rows; i++) {
				for (int j = 0; j < columns; j++) {
					result[i, j] = value(i, j);
				}
			}
			return result;
		}

		public static string[] Column(IMatrixData mdata, string name) {
			// String columns come before category columns, matching the order of the concatenated
			// name list. Multi-label category cells are joined with ";". A name not in the list
			// gives index -1.
			return mdata.StringColumns.Concat(PerseusPluginLib.Utils.PerseusPluginUtils.GetCategoryColumns(mdata)
					.Select(c => c.Select(l => string.Join(";", l)).ToArray()))
				.ElementAt(mdata.StringColumnNames.Concat(mdata.CategoryColumnNames).ToList().IndexOf(name));
		}

		public static double[] MainColumn(IMatrixData mdata, int j) {
			return mdata.Values.GetColumn(j).Unpack();
		}
	}
}
