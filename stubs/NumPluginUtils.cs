// Stands in for the maker's plug-in helpers: the cross-validation and thread dialog parameters,
// group and sub-group bookkeeping, and the random splits of cross-validation.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Param;

namespace NumPluginBase {
	public static class NumPluginUtils {
		private static readonly Random random = new Random();

		public static SingleChoiceWithSubParams GetCrossValidationParam() {
			return new SingleChoiceWithSubParams("Cross-validation type") {
				Values = new[] {"Leave one out", "n-fold", "Random sampling"},
				SubParams = new[] {
					new Parameters(), new Parameters(new IntParam("n", 5)),
					new Parameters(new IntParam("Test set percentage", 20), new IntParam("Number of repeats", 100))
				},
				Help = "How the assigned items are split into training and test sets."
			};
		}

		public static IntParam GetNumberOfThreadsParam(int n) {
			return new IntParam("Number of threads", n) {Help = "Number of threads that run at once."};
		}

		/// <summary>Drops the labels that fewer than minSize items carry.</summary>
		public static string[][] FilterMinGroupSize(string[][] groups, int minSize) {
			Dictionary<string, int> counts = groups.SelectMany(g => g).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count());
			return groups.Select(g => g.Where(label => counts[label] >= minSize).ToArray()).ToArray();
		}

		/// <summary>Each item's labels as indices into allGroups.</summary>
		public static int[][] GetIntGroups(string[] allGroups, string[][] groups) {
			return groups.Select(g => g.Select(label => Array.IndexOf(allGroups, label)).ToArray()).ToArray();
		}

		/// <summary>Each item's one sub-class as an index into allSubGroups.</summary>
		public static int[] GetIntSubGroups(string[] allSubGroups, string[][] subGroups) {
			return subGroups.Select(g => Array.IndexOf(allSubGroups, g[0])).ToArray();
		}

		/// <summary>The items of each sub-class; with none given, each item is its own.</summary>
		public static int[][] TransformSubGroups(IList<int> subY, int n) {
			if (subY == null) {
				return Enumerable.Range(0, n).Select(i => new[] {i}).ToArray();
			}
			return Enumerable.Range(0, subY.Max() + 1).Select(s => Enumerable.Range(0, n).Where(i => subY[i] == s).ToArray())
				.ToArray();
		}

		/// <summary>Null when fine, else a message: every item needs exactly one sub-class.</summary>
		public static string CheckSubGroups(string[][] subGroups) {
			if (subGroups != null && subGroups.Any(g => g.Length != 1)) {
				return "Every item has to be in exactly one sub-class.";
			}
			return null;
		}

		/// <summary>Null when fine, else a message: all items of a sub-class need the same classes.</summary>
		public static string CheckSubY(int[] subY, int nsub, int[][] y) {
			for (int s = 0; s < nsub; s++) {
				string[] classes = Enumerable.Range(0, subY.Length).Where(i => subY[i] == s)
					.Select(i => string.Join(",", y[i].OrderBy(g => g))).Distinct().ToArray();
				if (classes.Length > 1) {
					return "All items of a sub-class have to be in the same class.";
				}
			}
			return null;
		}

		/// <summary>A random split of 0..n-1 into nfold parts.</summary>
		public static int[][] GetNfoldSubGroups(int n, int nfold) {
			int[] perm = Permutation(n);
			return Enumerable.Range(0, nfold).Select(k => perm.Where((e, i) => i % nfold == k).ToArray()).ToArray();
		}

		/// <summary>
		/// For each repeat a random test set of testSize indices out of 0..n-1, the rest for training.
		/// y and ngroups go unused.
		/// </summary>
		public static void GetRandomSamplingSubsets(int testSize, int n, out int[][] trainingSets, out int[][] testSets,
			int repeats, IList<int[]> y = null, int ngroups = 0) {
			trainingSets = new int[repeats][];
			testSets = new int[repeats][];
			for (int r = 0; r < repeats; r++) {
				int[] perm = Permutation(n);
				testSets[r] = ArrayUtils.SubArray(perm, 0, testSize).OrderBy(i => i).ToArray();
				trainingSets[r] = ArrayUtils.SubArray(perm, testSize, n).OrderBy(i => i).ToArray();
			}
		}

		private static int[] Permutation(int n) {
			lock (random) {
				return Enumerable.Range(0, n).OrderBy(i => random.Next()).ToArray();
			}
		}
	}
}
