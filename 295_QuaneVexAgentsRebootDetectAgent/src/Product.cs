/*
 * Pairs a product's display name with its detect keys, the path fragments that identify it; the
 * constructor fills both, and both stay settable.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.RebootDetectAgent {
    public class Product {
        private string name;
        public string Name { get { return name; } set { name = value; } }
        private List<string> detectKeys;
        public List<string> DetectKeys { get { return detectKeys; } set { detectKeys = value; } }

        public Product(string name, List<string> detectkeys) {
            this.name = name;
            this.detectKeys = detectkeys;
        }
    }
}
