// Stands in for the maker's hierarchical clustering and distances: average-linkage clustering of
// the rows or columns of a matrix, and the order of the items along the tree's leaves.
using System;
using System.Collections.Generic;
using BaseLibS.Num.Matrix;
using BaseLibS.Num.Vector;
using NumPluginBase.Distance;

namespace NumPluginBase.Distance {
	public interface IDistance {
		double Get(BaseVector x, BaseVector y);
	}

	public class EuclideanDistance : IDistance {
		public double Get(BaseVector x, BaseVector y) {
			return Math.Sqrt(x.SumSquaredDiffs(y));
		}
	}
}

namespace BaseLibS.Num.Cluster {
	public enum HierarchicalClusterLinkage {
		Average
	}

	/// <summary>
	/// One merge: each side is an item index when non-negative, else the node -side-1.
	/// </summary>
	public class HierarchicalClusterNode {
		public int left;
		public int right;
	}

	public static class HierarchicalClustering {
		/// <summary>
		/// The n-1 merges of average-linkage clustering; the two flags, which the one caller leaves
		/// false, change nothing here, nor does the thread count.
		/// </summary>
		public static HierarchicalClusterNode[] TreeCluster(MatrixIndexer data, MatrixAccess access, IDistance distance,
			HierarchicalClusterLinkage linkage, bool flag1, bool flag2, int nthreads, Action<int> progress) {
			bool rows = access == MatrixAccess.Rows;
			int n = rows ? data.RowCount : data.ColumnCount;
			BaseVector[] items = new BaseVector[n];
			for (int i = 0; i < n; i++) {
				items[i] = rows ? data.GetRow(i) : data.GetColumn(i);
			}
			double[,] dist = new double[n, n];
			for (int i = 0; i < n; i++) {
				for (int j = 0; j < i; j++) {
					dist[i, j] = dist[j, i] = distance.Get(items[i], items[j]);
				}
			}
			int[] side = new int[n];
			int[] size = new int[n];
			bool[] active = new bool[n];
			for (int i = 0; i < n; i++) {
				side[i] = i;
				size[i] = 1;
				active[i] = true;
			}
			HierarchicalClusterNode[] nodes = new HierarchicalClusterNode[Math.Max(n - 1, 0)];
			for (int k = 0; k < nodes.Length; k++) {
				int a = -1, b = -1;
				for (int i = 0; i < n; i++) {
					for (int j = i + 1; j < n; j++) {
						if (active[i] && active[j] && (a < 0 || dist[i, j] < dist[a, b])) {
							a = i;
							b = j;
						}
					}
				}
				nodes[k] = new HierarchicalClusterNode {left = side[a], right = side[b]};
				for (int c = 0; c < n; c++) {
					dist[a, c] = dist[c, a] = (size[a] * dist[a, c] + size[b] * dist[b, c]) / (size[a] + size[b]);
				}
				size[a] += size[b];
				active[b] = false;
				side[a] = -k - 1;
				progress(k);
			}
			return nodes;
		}

		/// <summary>
		/// Walks the tree from its root: for each node the number of its items and the positions at
		/// which they start and end along the leaves, each item's position, and the items' order.
		/// </summary>
		public static void CalcTree(HierarchicalClusterNode[] nodes, out int[] sizes, out int[] starts, out int[] ends,
			out int[] positions, out int[] order) {
			sizes = new int[nodes.Length];
			starts = new int[nodes.Length];
			ends = new int[nodes.Length];
			List<int> leaves = new List<int>();
			if (nodes.Length == 0) {
				leaves.Add(0);
			} else {
				Walk(-nodes.Length, nodes, sizes, starts, ends, leaves);
			}
			order = leaves.ToArray();
			positions = new int[order.Length];
			for (int i = 0; i < order.Length; i++) {
				positions[order[i]] = i;
			}
		}

		private static void Walk(int side, HierarchicalClusterNode[] nodes, int[] sizes, int[] starts, int[] ends,
			List<int> leaves) {
			if (side >= 0) {
				leaves.Add(side);
				return;
			}
			int k = -side - 1;
			starts[k] = leaves.Count;
			Walk(nodes[k].left, nodes, sizes, starts, ends, leaves);
			Walk(nodes[k].right, nodes, sizes, starts, ends, leaves);
			ends[k] = leaves.Count;
			sizes[k] = ends[k] - starts[k];
		}
	}
}
