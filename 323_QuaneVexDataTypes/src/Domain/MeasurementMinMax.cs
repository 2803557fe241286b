/*
 * Mutable time range, earliest and latest DateTime, tied to one agent id. The constructor sets all
 * three, and every property can be reassigned later. Nothing here checks that Min comes before
 * Max.
 */
using System;

namespace QuaneVex.DataTypes.Domain{
    public class MeasurementMinMax{
        private DateTime min;
    
        private DateTime max;
    
        private string agentId;
    
        public MeasurementMinMax(DateTime min, DateTime max, string agentId){
            this.min = min;
            this.max = max;
            this.agentId = agentId;
        }
    
        public DateTime Min {
            get {
                return min;
            }
            
            set {
                min = value;
            }
        }
    
        public DateTime Max {
            get {
                return max;
            }
            set {
                this.max = value;
            }
        }
    
        public string AgentId {
            get {
                return this.agentId;
            }
            set {
                this.agentId = value;
            }
        }
    }
}
