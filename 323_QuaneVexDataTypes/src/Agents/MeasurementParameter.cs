/*
 * Pairs one measured value with its error value; both are set once by the constructor and then
 * only read.
 */
namespace QuaneVex.DataTypes.Agents{
    public class MeasurementParameter {
        private double value;
        private double errorValue;

        public MeasurementParameter(double value, double errorValue) {
            this.value = value;
            this.errorValue = errorValue;
        }

        public double Value {
            get {
                return this.value;
            }
        }

        public double ErrorValue {
            get {
                return this.errorValue;
            }
        }
    }
}
