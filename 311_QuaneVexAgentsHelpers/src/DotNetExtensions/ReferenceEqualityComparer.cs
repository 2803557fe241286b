/*
 * Compares objects by identity alone, ignoring any overridden Equals, and hashes with the runtime
 * identity hash, null giving 0, so equal references always hash alike.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuaneVex.Agents.Helpers.DotNetExtensions {
	public class ReferenceEqualityComparer : EqualityComparer<object> {
		public override bool Equals(object x, object y) {
			return x == y;
		}

        public override int GetHashCode(object obj) {
			if (obj == null) { return 0; }

			//  Right now we're using the object's default hashing.
			return RuntimeHelpers.GetHashCode(obj);
		}
	}
}
