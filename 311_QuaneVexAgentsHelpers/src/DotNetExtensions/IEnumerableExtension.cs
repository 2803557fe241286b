/*
 * Adds a ForEach extension that calls an action once for every index tuple of an array of any
 * rank.
 */
using System;

namespace QuaneVex.Agents.Helpers.DotNetExtensions {
	public static class ArrayExtensions {
		public static void ForEach(this Array array, Action<Array, int[]> action) {
			if (array.LongLength == 0) { return; }
			ArrayTraverse walker = new ArrayTraverse(array);
			do {
				action(array, walker.Position);
			} while (walker.Step());
		}
	}
	
	// Adapter class to the above method: walks an array
	internal class ArrayTraverse {
		public int[] Position;
		private int[] maxLengths;

		public ArrayTraverse(Array array) {
			maxLengths = new int[array.Rank];
			for (int i = 0; i < array.Rank; ++i) {
				maxLengths[i] = array.GetLength(i) - 1;
			}
			Position = new int[array.Rank];
		}

		/// <summary>
		/// Advances like an odometer with dimension 0 fastest: in a 2x3 array, [0,0] goes to [1,0],
		/// then [0,1], and after [1,2] it returns false. Position is changed in place, so callers
		/// must copy it to keep it.
		/// </summary>
		public bool Step() {
			for (int i = 0; i < Position.Length; ++i) {
				if (Position[i] < maxLengths[i]) {
					Position[i]++;
					for (int j = 0; j < i; j++) {
						Position[j] = 0;
					}
					return true;
				}
			}
			return false;
		}
	}
}
