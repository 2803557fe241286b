/*
 * Collects named measurements in one unit, each a value with its own error value, plus an overall
 * maximum and a default error. Keys pass through cleanKey before both storing and removing, so a
 * raw label with control characters or quotes still reaches the same entry.
 */
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.DataTypes.Agents{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class MeasurementValues {
        private Dictionary<string, MeasurementParameter> values;
        private double maxPossibleValue = 0;
        private double errorValue = 0;
        private MeasurementUnit unit;
        private string KeyRegexPattern = @"['""]";

        public MeasurementValues(
                double maxPossibleValue, 
                double errorValue, 
                MeasurementUnit unit) {
            
            values = new Dictionary<string, MeasurementParameter>();
            this.maxPossibleValue = maxPossibleValue;
            this.errorValue = errorValue;
            this.unit = unit;
        }

        public MeasurementValues(MeasurementUnit unit) : this(0, 0, unit) { }

        /// <summary>
        /// Leaves the maximum at 0.
        /// </summary>
        public MeasurementValues(double errorValue, MeasurementUnit unit) : this(0, errorValue, unit) { }

        
        public void setValue(string key, double value) {
            // Uses the error value given to the constructor as the default.
            setValue(key, value, errorValue);
        }

        public void setValue(string key, double value, double errorValue) {

            key = cleanKey(key);

            var measurementParameter = new MeasurementParameter(value, errorValue);
            // Dictionary.Add throws on a duplicate key, so an existing entry is removed first;
            // cleaning the key again inside removeValue leaves it unchanged.
            if (values.ContainsKey(key)) {
                removeValue(key);
            }

            values.Add(key, measurementParameter);
        }

        public void removeValue(string key) {
            key = cleanKey(key);
            values.Remove(key);
        }

        /// <summary>
        /// Returns the dictionary itself, so changes made through it do not go through cleanKey.
        /// </summary>
        public Dictionary<string, MeasurementParameter> Values {
            get {
                return this.values;
            }
        }

        public double MaxPossibleValue {
            get {
                return this.maxPossibleValue;
            }
        }

        public MeasurementUnit Unit{
            get {
                return this.unit;
            }
        }

        private string cleanKey(string key) {
            // Control characters go first, then each quote becomes a space; for example a, tab, b,
            // double quote, c gives "ab c".
            return Regex.Replace(stripControlCharacters(key), KeyRegexPattern, " ");
        }

        private string stripControlCharacters(string key){

            // A null key throws NullReferenceException here.
            char[] chars = key.ToCharArray();
            StringBuilder builder = new StringBuilder(key.Length);

            foreach (char c in chars) {
                if (char.IsControl(c)) {
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
