// Does the host program's part: lists the plug-in library's active activities, or reads a matrix
// file, builds an activity's parameters, sets them from NAME=VALUE arguments as a dialog would,
// runs the activity and writes the result in the same format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Param;
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using PerseusPluginLib.Utils;
using PluginLearning;

namespace Example {
	public static class Program {
		public static int Main(string[] args) {
			// Only active activities that have a public constructor without arguments can be
			// created here, so an inactive activity can be neither listed nor run.
			IMatrixProcessing[] activities = typeof(DataProvider).Assembly.GetTypes()
				.Where(t => typeof(IMatrixProcessing).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (IMatrixProcessing) Activator.CreateInstance(t)).Where(a => a.IsActive).ToArray();
			if (args.Length == 0) {
				foreach (IMatrixProcessing a in activities) {
					Console.WriteLine(a.Name);
				}
				return 0;
			}
			try {
				// The name must match exactly, case included, and a name that matches nothing
				// throws the ArgumentException that is caught below.
				IMatrixProcessing activity = activities.FirstOrDefault(a => a.Name == args[0]) ??
					throw new ArgumentException($"No active activity is called '{args[0]}'.");
				IMatrixData mdata = Read(args[1]);
				string errorString = null;
				// The parameter tree is built from the data, as it would be for a dialog, and a
				// non-null errorString means the activity refuses this data.
				Parameters param = activity.GetParameters(mdata, ref errorString);
				if (errorString != null) {
					throw new ArgumentException(errorString);
				}
				// Settings are applied in order to the live tree, so a setting that changes a
				// choice can bring up sub-parameters that later arguments then name. Only the
				// first '=' splits an argument: "n=3" sets n to 3. An argument without '=' gives
				// eq of -1, so the whole argument serves as both name and value.
				foreach (string setting in args.Skip(2)) {
					int eq = setting.IndexOf('=');
					string name = eq < 0 ? setting : setting.Substring(0, eq);
					Parameter p = param.FindParameter(name) ?? throw new ArgumentException($"No parameter is called '{name}'.");
					p.StringValue = setting.Substring(eq + 1);
				}
				ProcessInfo processInfo = new ProcessInfo {NumThreads = activity.GetMaxThreads(param)};
				IMatrixData[] supplTables = null;
				IDocumentData[] documents = null;
				// ProcessData rewrites mdata in place and may fill supplTables, and the documents
				// it returns are never written out.
				activity.ProcessData(mdata, param, ref supplTables, ref documents, processInfo);
				// A failure comes back in ErrString rather than as an exception, so it is thrown
				// here to reach the same handler as a bad argument.
				if (processInfo.ErrString != null) {
					throw new ArgumentException(processInfo.ErrString);
				}
				Write(mdata, Console.Out);
				foreach (IMatrixData table in supplTables ?? new IMatrixData[0]) {
					Console.WriteLine();
					Write(table, Console.Out);
				}
				return 0;
			} catch (Exception e) when (e is ArgumentException || e is IOException || e is FormatException) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// Tab-separated: the column names, then "#!{Type}" and a type letter a column (E main, C
		/// category, N numeric, T text, M multi-numeric), then "#!{C:NAME}" category rows and
		/// "#!{N:NAME}" numeric rows, then the rows. Several labels or numbers in a cell are
		/// separated by ';'; an empty number is NaN.
		/// </summary>
		public static MatrixData Read(string path) {
			// Empty lines are dropped before indexing, so lines[1] must be the "#!{Type}" line.
			string[] lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
			string[] names = lines[0].Split('\t');
			// Cells cuts off everything up to the first '}', so types[c] lines up with names[c].
			string[] types = Cells(lines[1]);
			IEnumerable<int> Of(string type) => Enumerable.Range(0, types.Length).Where(c => types[c] == type);
			int[] main = Of("E").ToArray();
			// Every later line that does not start with "#!{" is a data row, so annotation rows
			// may sit among the data rows.
			string[][] rows = lines.Skip(2).Where(l => !l.StartsWith("#!{")).Select(l => l.Split('\t')).ToArray();
			MatrixData mdata = new MatrixData {
				ColumnNames = main.Select(c => names[c]).ToList(),
				ColumnDescriptions = main.Select(c => "").ToList()
			};
			// With types "C E N E", main is {1, 3}, so values[0, 1] comes from cell 3 of the first
			// data row.
			double[,] values = new double[rows.Length, main.Length];
			for (int i = 0; i < rows.Length; i++) {
				for (int j = 0; j < main.Length; j++) {
					values[i, j] = Number(rows[i][main[j]]);
				}
			}
			mdata.Values.Set(values);
			List<string> Names(string type) => Of(type).Select(c => names[c]).ToList();
			List<T[]> Columns<T>(string type, Func<string, T> parse) =>
				Of(type).Select(c => rows.Select(r => parse(r[c])).ToArray()).ToList();
			mdata.SetAnnotationColumns(Names("T"), Columns("T", s => s), Names("C"), Columns("C", Labels), Names("N"),
				Columns("N", Number), Names("M"), Columns("M", s => Labels(s).Select(Number).ToArray()));
			foreach (string line in lines.Skip(2).Where(l => l.StartsWith("#!{C:") || l.StartsWith("#!{N:"))) {
				// Both prefixes are five characters long, so "#!{N:Weight}1\t2" gives the name
				// "Weight".
				string name = line.Substring(5, line.IndexOf('}') - 5);
				string[] cells = Cells(line);
				if (line[3] == 'C') {
					// Only the cells under main columns are read, and Write leaves all the other
					// cells of these rows empty.
					mdata.AddCategoryRow(name, "", main.Select(c => Labels(cells[c])).ToArray());
				} else {
					mdata.AddNumericRow(name, "", main.Select(c => Number(cells[c])).ToArray());
				}
			}
			return mdata;
		}

		/// <summary>Writes the main columns first, then text, category, numeric and multi-numeric columns.</summary>
		public static void Write(IMatrixData mdata, TextWriter writer) {
			// IMatrixData hands out category columns only by index, so they are gathered once here
			// rather than once for every row.
			List<string[][]> categoryColumns = PerseusPluginUtils.GetCategoryColumns(mdata);
			string[] types = mdata.ColumnNames.Select(n => "E").Concat(mdata.StringColumnNames.Select(n => "T"))
				.Concat(mdata.CategoryColumnNames.Select(n => "C")).Concat(mdata.NumericColumnNames.Select(n => "N"))
				.Concat(mdata.MultiNumericColumnNames.Select(n => "M")).ToArray();
			writer.WriteLine(string.Join("\t", mdata.ColumnNames.Concat(mdata.StringColumnNames)
				.Concat(mdata.CategoryColumnNames).Concat(mdata.NumericColumnNames).Concat(mdata.MultiNumericColumnNames)));
			writer.WriteLine("#!{Type}" + string.Join("\t", types));
			// The annotation rows leave the cells under the annotation columns empty.
			string empty = new string('\t', types.Length - mdata.ColumnCount);
			for (int r = 0; r < mdata.CategoryRowNames.Count; r++) {
				// The doubled braces are escapes, so a row named Group starts with "#!{C:Group}".
				writer.WriteLine($"#!{{C:{mdata.CategoryRowNames[r]}}}" +
					string.Join("\t", mdata.GetCategoryRowAt(r).Select(l => string.Join(";", l))) + empty);
			}
			for (int r = 0; r < mdata.NumericRowNames.Count; r++) {
				writer.WriteLine($"#!{{N:{mdata.NumericRowNames[r]}}}" + string.Join("\t", mdata.NumericRows[r].Select(Text)) +
					empty);
			}
			for (int i = 0; i < mdata.RowCount; i++) {
				IEnumerable<string> cells = Enumerable.Range(0, mdata.ColumnCount).Select(j => Text(mdata.Values[i, j]))
					.Concat(mdata.StringColumns.Select(c => c[i]))
					.Concat(categoryColumns.Select(c => string.Join(";", c[i])))
					.Concat(mdata.NumericColumns.Select(c => Text(c[i])))
					.Concat(mdata.MultiNumericColumns.Select(c => string.Join(";", c[i].Select(Text))));
				writer.WriteLine(string.Join("\t", cells));
			}
		}

		private static string[] Cells(string line) {
			return line.Substring(line.IndexOf('}') + 1).Split('\t');
		}

		private static string[] Labels(string cell) {
			// "A;;B" gives A and B, and an empty cell gives no labels at all.
			return cell.Split(';', StringSplitOptions.RemoveEmptyEntries);
		}

		private static double Number(string cell) {
			// Parsing uses the invariant culture, so '.' is the decimal point on every system;
			// text that is not a number throws a FormatException, which Main reports.
			return cell.Length == 0 ? double.NaN : double.Parse(cell, CultureInfo.InvariantCulture);
		}

		private static string Text(double x) {
			// NaN is written as an empty cell, which Number reads back as NaN.
			return double.IsNaN(x) ? "" : x.ToString(CultureInfo.InvariantCulture);
		}
	}
}
