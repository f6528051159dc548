// Stands in for the maker's base library's small pieces: the group data provider and annotation
// column interfaces, the image type, the build type, the responder and the thread helpers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BaseLibS.Api {
	/// <summary>
	/// A grouping of the items (one label set an item) that feature rankings read for their
	/// "Blocks".
	/// </summary>
	public interface IGroupDataProvider {
		string[] CategoryNames { get; }
		int[][] GetGroupData(int ind, out int ngroups);
		IGroupDataProvider SubIndices(int[] o);
	}
}

namespace BaseLibS.Api.Generic {
	public interface IDataWithAnnotationColumns {
		List<string> StringColumnNames { get; }
		List<string> NumericColumnNames { get; }
		List<string> CategoryColumnNames { get; }
	}
}

namespace BaseLibS.Graph {
	/// <summary>An image; activities here have none, so it is only ever null.</summary>
	public class Bitmap2 {
	}
}

namespace Utils {
	public static class BuildType {
		/// <summary>An internal build: every activity here is active.</summary>
		public static readonly bool publicVersion = false;
	}
}

namespace BaseLibS.Util {
	/// <summary>Progress reporting; only ever passed as null here.</summary>
	public class Responder {
	}

	/// <summary>
	/// Runs tasks 0..ntasks-1, at most nthreads at once; Start returns when all are done.
	/// </summary>
	public class ThreadDistributor {
		private readonly int nthreads;
		private readonly int ntasks;
		private readonly Action<int> task;

		public ThreadDistributor(int nthreads, int ntasks, Action<int> task) {
			this.nthreads = nthreads;
			this.ntasks = ntasks;
			this.task = task;
		}

		public void Start() {
			Parallel.For(0, ntasks, new ParallelOptions {MaxDegreeOfParallelism = Math.Max(nthreads, 1)}, task);
		}
	}

	/// <summary>An array whose every read and write holds its lock.</summary>
	public class ThreadSafeArray<T> {
		private readonly T[] values;

		public ThreadSafeArray(int n) {
			values = new T[n];
		}

		public T this[int i] {
			get {
				lock (values) {
					return values[i];
				}
			}
			set {
				lock (values) {
					values[i] = value;
				}
			}
		}

		public T[] ToArray {
			get {
				lock (values) {
					return (T[]) values.Clone();
				}
			}
		}
	}
}
